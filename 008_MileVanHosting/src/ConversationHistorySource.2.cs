/*
 * Gives history analysis one document per catalog session, each holding that session's stored
 * turns. Sessions are listed with no filter and then dropped in code. Those with a parent session
 * are skipped when the scope excludes agent sessions, and so are those the scope does not cover by
 * repository root and activity times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.History;

namespace MileVan.Hosting;

/// <summary>Adapts durable Hosting conversations to Coding history analysis.</summary>
public sealed class ConversationHistorySource : IConversationHistorySource
{
    private MileVanDataPaths data;
    private WorkspaceSessionCatalog catalog;

    public ConversationHistorySource(MileVanDataPaths paths, WorkspaceSessionCatalog catalog)
    {
        data = paths;
        this.catalog = catalog;
    }

    public async Task<IReadOnlyList<HistorySessionDocument>> LoadAsync(
        HistoryScope scope,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var sessions = await catalog.ListAsync(null, ct).ConfigureAwait(false);
        // One store instance serves every session loaded in this call.
        var store = new FileConversationStore(data, null);
        var result = new List<HistorySessionDocument>();
        foreach (var session in sessions)
        {
            // Checked once per session, so cancellation throws between turn loads instead of
            // returning a partial list.
            ct.ThrowIfCancellationRequested();
            if (!scope.IncludeAgentSessions && session.ParentSessionId is not null)
            {
                continue;
            }
            if (!scope.Covers(session.RepositoryRoot, session.CreatedUtc, session.LastActivityUtc))
            {
                continue;
            }
            var turns = await store.LoadTurnsAsync(session.Id, ct).ConfigureAwait(false);
            result.Add(ToDocument(session, turns));
        }
        return result;
    }

    /// <summary>
    /// Turns are sorted by Sequence, so their order does not depend on how the store returned them:
    /// sequences 3, 1, 2 come out as 1, 2, 3. Lane is copied from the session's LaneName.
    /// </summary>
    public static HistorySessionDocument ToDocument(
        WorkspaceSessionInfo session,
        IReadOnlyList<ChatTurnInfo> turns)
        => new(
        session.Id,
        session.Title,
        session.RepositoryRoot,
        session.CreatedUtc,
        session.LastActivityUtc,
        turns.OrderBy(t => t.Sequence).Select(t => new HistoryTurn(
            t.Id,
            t.UserText,
            t.AssistantText,
            t.CreatedUtc,
            t.CompletedUtc,
            t.IsContinuation)).ToList())
        { Lane = session.LaneName };
}
