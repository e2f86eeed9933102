using System.Collections.Concurrent;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding;

/// <summary>
/// Scopes the authority-joined workspace to one in-flight conversation. It has no
/// ambient mutable property and is not mapped back to ambient CodingOptions.
/// </summary>
public sealed class ActiveCodingWorkspaces
{
    /// <summary>
    /// Keys compare ordinally, so conversation ids differing only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _active =
        new(StringComparer.Ordinal);

    public CodingWorkspace? Get(string conversationId) =>
        _active.TryGetValue(conversationId, out var entry) ? entry.Workspace : null;

    /// <summary>True between a grant's turn-scoped plan mode being ENTERED and the NEXT turn's
    /// active-workspace window opening: read-only planning turn — NO executor tool is admitted
    /// (plan turns had the FULL coding surface; a planning turn must not be able to mutate).
    /// Consumed by CodingToolApproval ONLY, at the single RecordUse seam, so every grant path
    /// (shorthand, structured, cold push, durable bypass, native re-entry) is gated identically.</summary>
    public bool IsPlanTurn(string conversationId) =>
        _active.TryGetValue(conversationId, out var entry) && entry.PlanMode;

    /// <summary>True while the enclosing conversation is marked unattended (a schedule tick,
    /// a webhook dispatch...). No model-reachable tool ADMITS itself during such a turn — the
    /// one seam there is, WalkArmCoding.ToolClassifier, is exercised by plan walks and the walk
    /// server, neither of which is a model-reachable route into this registry.</summary>
    public bool IsUnattendedTurn(string conversationId) =>
        _active.TryGetValue(conversationId, out var entry) && entry.Unattended;

    /// <summary>Proposal-time co-join of host, grant and execution (order contract §5):
    /// the EXACT tool ids the enclosing active turn admits, or empty outside one. Every
    /// admitting entry point — interactive approval first, unattended admission last —
    /// reads this one source, so a marker absent here is uniformly unaddressable.
    /// Schedule and webhook turns enter with an empty collection (never broader);
    /// cold-push and plan-barrier turns mint a single-marker co-join. Bypass, plan,
    /// unattended, toggles, walk-owned tickets and a cold-push TURN all read the same
    /// PROPOSING turn's co-join here; the WALK's session host is a separate record, and
    /// a ticket's own NAMED-AFTER bytes are bound downstream (ToolTicketRecord).</summary>
    public IReadOnlyList<string> AllowedTools(string conversationId) =>
        _active.TryGetValue(conversationId, out var entry) ? entry.AllowedTools : [];

    /// <summary>True when the conversation's bound turn is active AND admits
    /// <paramref name="toolId"/>. Plan mode, unattended turns and an unbound conversation
    /// all admit nothing, so no executor tool becomes addressable off-turn.</summary>
    public bool AdmitsTool(string conversationId, string toolId) =>
        CodingAgentTools.Admits(AllowedTools(conversationId), toolId);

    /// <summary>The goal the conversation's turn works for and the lease its worker holds, when a goal worker runs it.</summary>
    public (Guid? GoalId, string? LeaseToken) Goal(string conversationId) =>
        _active.TryGetValue(conversationId, out var entry) ? (entry.GoalId, entry.GoalLeaseToken) : default;

    /// <summary>
    /// Entering again for the same conversation overwrites the previous entry; the older handle's
    /// Dispose then removes nothing, because removal matches the exact entry it created.
    /// </summary>
    public IDisposable Enter(
        string conversationId,
        CodingWorkspace workspace,
        bool planMode = false,
        IReadOnlyList<string>? allowedTools = null,
        bool unattended = false,
        Guid? goalId = null,
        string? goalLeaseToken = null)
    {
        // A null allowedTools becomes empty, so a turn entered without a list admits no tools.
        var entry = new Entry(workspace, planMode, allowedTools ?? [], unattended, goalId, goalLeaseToken);
        _active[conversationId] = entry;
        return new Exit(this, conversationId, entry);
    }

    private sealed record Entry(
        CodingWorkspace Workspace,
        bool PlanMode,
        IReadOnlyList<string> AllowedTools,
        bool Unattended,
        Guid? GoalId,
        string? GoalLeaseToken)
    {
        // Equal by instance, so an older handle's removal never matches a newer, equal entry.
        public bool Equals(Entry? other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    /// <summary>
    /// Handle returned by Enter; disposing it ends only its own entry.
    /// </summary>
    private sealed class Exit(ActiveCodingWorkspaces owner, string conversationId, Entry entry)
        : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Interlocked guard makes repeated or concurrent Dispose calls remove at most once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Removes the key only while it still maps to this handle's entry, so a newer Enter
            // for the same conversation survives an older handle being disposed.
            owner._active.TryRemove(
                new KeyValuePair<string, Entry>(conversationId, entry));
        }
    }
}
