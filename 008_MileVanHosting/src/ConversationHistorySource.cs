using SydeTor.Agent.Runtime;
using SydeTor.Coding.History;

namespace MileVan.Hosting;

/// <summary>
/// The conversation side of cross-lane session history
/// (<see cref="IConversationHistorySource"/>). Each document carries its
/// session's lane in <see cref="HistorySessionDocument.Lane"/>.
/// <para>Lists sessions through <see cref="WorkspaceSessionCatalog"/> then
/// pulls each one's transcripts through <see cref="FileConversationStore"/>.
/// The scope filters by roots + window via <see cref="HistoryScope.Covers"/>,
/// plus the two flags only conversation has a notion of: agent sessions and
/// temporary ones.</para></summary>
public sealed class ConversationHistorySource : IConversationHistorySource
{
    private readonly MileVanDataPaths _paths; private readonly WorkspaceSessionCatalog _catalog;

    public ConversationHistorySource(MileVanDataPaths paths, WorkspaceSessionCatalog catalog)
    { _paths = paths; _catalog = catalog; }

    public async Task<IReadOnlyList<HistorySessionDocument>> LoadAsync(HistoryScope scope, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var all = await _catalog.ListAsync(repositoryRoot: null, ct).ConfigureAwait(false);
        var store = new FileConversationStore(_paths, null);
        var results = new List<HistorySessionDocument>();
        foreach (var s in all)
        {
            // Cancellation is checked once per session, so a long catalog stops between transcript
            // loads.
            ct.ThrowIfCancellationRequested();
            // A non-null parent id marks an agent session.
            if (!scope.IncludeAgentSessions && s.ParentSessionId is not null) continue;
            if (scope.ExcludeTemporary && s.Temporary) continue;
            // Scope is checked before loading turns, so transcripts of out-of-scope sessions are
            // never read.
            if (!scope.Covers(s.RepositoryRoot, s.CreatedUtc, s.LastActivityUtc)) continue;
            // Turns load one session at a time, in catalog order. An empty catalog yields an empty
            // list.
            results.Add(ToDocument(s, await store.LoadTurnsAsync(s.Id, ct).ConfigureAwait(false)));
        }
        return results;
    }

    /// <summary>
    /// Turns are sorted by Sequence, whatever order the store returns them in.
    /// </summary>
    public static HistorySessionDocument ToDocument(WorkspaceSessionInfo session, IReadOnlyList<ChatTurnInfo> turns)
        => new(session.Id, session.Title, session.RepositoryRoot, session.CreatedUtc, session.LastActivityUtc,
               [.. turns.OrderBy(t => t.Sequence).Select(t =>
                   new HistoryTurn(t.Id, t.UserText, t.AssistantText, t.CreatedUtc, t.CompletedUtc, t.IsContinuation))])
        { Lane = session.LaneName };
}
