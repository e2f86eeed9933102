namespace MileVan.Hosting;

/// <summary>A session row flattened with its fork-tree metadata.</summary>
public sealed record SessionTreeRow(
    WorkspaceSessionInfo Session,
    int Depth,
    int ChildCount,
    IReadOnlyList<string> Descendants,
    bool Collapsed)
{
    public bool HasChildren => ChildCount > 0;
}

/// <summary>
/// Orders forks beneath their parent so drafted decomposition stays
/// navigable. Only <c>ParentSessionId</c> edges drawn from persisted forks do
/// anything; a free-text id that matches nothing stays an ordinary root.
/// </summary>
public static class SessionTree
{
    // Defensive cap against pathological or cyclic input; real trees are shallow.
    private const int MaxDepth = 16;

    public static IReadOnlyList<SessionTreeRow> Flatten(
        IReadOnlyList<WorkspaceSessionInfo> sessions,
        Func<string, bool> isCollapsed)
    {
        // Fork navigation is a bounded index: rows are already
        // recency-ordered, and all structure comes from the same one-pass
        // lookups the handler queries directly. No N² ancestor walks.
        var ids = sessions.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        // An edge counts only when the parent is another session present in this list;
        // self-parents and unknown parents become roots below.
        var byParent = sessions
            .Where(s => s.ParentSessionId is { } p && p != s.Id && ids.Contains(p))
            .ToLookup(s => s.ParentSessionId!, StringComparer.Ordinal);
        // The exact complement of the filter above, so every session is either a root or a child.
        var roots = sessions
            .Where(s => s.ParentSessionId is not { } p || p == s.Id || !ids.Contains(p))
            .ToList();

        // Each session's effective recency: itself or its newest descendant,
        // whichever is later (post-order max over the fork forest).
        var latest = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        DateTime Latest(WorkspaceSessionInfo s, int depth)
        {
            // The cache makes each session's recency computed once, even when reached from many
            // ancestors.
            if (latest.TryGetValue(s.Id, out var cached))
            {
                return cached;
            }

            var best = s.LastActivityUtc;
            // Past MaxDepth the session's own time stands, which bounds recursion on cyclic parent
            // links.
            if (depth < MaxDepth)
            {
                foreach (var child in byParent[s.Id])
                {
                    var childLatest = Latest(child, depth + 1);
                    if (childLatest > best)
                    {
                        best = childLatest;
                    }
                }
            }

            return latest[s.Id] = best;
        }

        var rows = new List<SessionTreeRow>(sessions.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Returns every id beneath `s` in display order (the set the TUI collapses).
        List<string> Walk(WorkspaceSessionInfo s, int depth, bool visible)
        {
            var descendants = new List<string>();
            // Marking on entry stops cycles and double visits; a repeat returns an empty
            // descendant list.
            if (depth > MaxDepth || !seen.Add(s.Id))
            {
                return descendants;
            }

            var children = byParent[s.Id].OrderBy(c => c.CreatedUtc).ToList();
            // A childless session is never reported collapsed, whatever the callback says.
            var collapsed = children.Count > 0 && isCollapsed(s.Id);
            // The row index is kept so Descendants can be filled in after the children are walked.
            var at = rows.Count;
            if (visible)
            {
                rows.Add(new SessionTreeRow(s, depth, children.Count, [], collapsed));
            }

            foreach (var child in children)
            {
                if (seen.Contains(child.Id))
                {
                    continue;
                }

                descendants.Add(child.Id);
                // Descendants under a collapsed node are still walked and marked seen but not
                // added as rows, so the collapsed row still lists every id it hides.
                descendants.AddRange(Walk(child, depth + 1, visible && !collapsed));
            }

            if (visible && descendants.Count > 0)
            {
                rows[at] = rows[at] with { Descendants = descendants };
            }

            return descendants;
        }

        // Root trees sort by newest activity anywhere in the tree, so a fresh fork lifts its whole
        // tree.
        foreach (var root in roots.OrderByDescending(t => Latest(t, 0)))
        {
            Walk(root, 0, visible: true);
        }

        // Defensive second pass: any forest the primary walk could not reach
        // (e.g. a cycle of parent links) still renders.
        foreach (var orphan in sessions
            .Where(s => !seen.Contains(s.Id))
            .OrderByDescending(s => s.LastActivityUtc))
        {
            Walk(orphan, 0, visible: true);
        }

        return rows;
    }
}
