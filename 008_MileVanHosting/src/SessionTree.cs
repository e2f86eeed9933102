namespace MileVan.Hosting;

/// <summary>A session-tree row: a session, its depth and its descendants' ids.</summary>
/// <param name="ChildCount">Known direct children, including subtrees currently hidden under <paramref name="Collapsed"/>.</param>
/// <param name="Descendants">All descendant ids in tree order; empty for rows without descendants.</param>
public sealed record SessionTreeRow(
    WorkspaceSessionInfo Session,
    int Depth,
    int ChildCount,
    IReadOnlyList<string> Descendants,
    bool Collapsed)
{
    /// <summary>Whether this node has any children; valid even when the subtree is collapsed from view.</summary>
    public bool HasChildren => ChildCount > 0;
}

/// <summary>
/// Sessions with a <c>parentSessionId</c> hang as children of their parent in the workspace's session list.
/// <para>
/// Only parents that still exist nest; a child whose parent was deleted surfaces as a root, so a
/// stray reference never hides a session. <c>ParentSessionId == self</c> is ignored the same way —
/// a session is not its own parent.
/// </para>
/// </summary>
public static class SessionTree
{
    /// <summary>How deep nesting is rendered.</summary>
    private const int MaxDepth = 16;

    /// <summary>
    /// Flattens parented sessions into rows in tree order. Roots are ordered by the latest activity in their
    /// subtree, so a quiet parent cannot drag active children out of view; children follow in creation order.
    /// Sessions not reached from any root, such as those in a parent cycle, are then walked as roots.
    /// </summary>
    public static IReadOnlyList<SessionTreeRow> Flatten(
        IReadOnlyList<WorkspaceSessionInfo> sessions, Func<string, bool> isCollapsed)
    {
        var ids = sessions.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        // A child nests only under a parent that exists in this list and is not itself.
        var byParent = sessions.Where(s => s.ParentSessionId is string p && p != s.Id && ids.Contains(p))
            .ToLookup(s => s.ParentSessionId!, StringComparer.Ordinal);
        // Exactly the sessions excluded from byParent's children become roots.
        var roots = sessions.Where(s => s.ParentSessionId is not string p || p == s.Id || !ids.Contains(p)).ToList();
        var latest = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        // Memoized latest activity across a subtree, with recursion bounded by MaxDepth. For
        // example, a parent active at 09:00 with a child active at 11:00 sorts as 11:00.
        DateTime Latest(WorkspaceSessionInfo s, int depth)
        {
            if (latest.TryGetValue(s.Id, out var value)) return value;
            var best = s.LastActivityUtc;
            if (depth < MaxDepth)
            {
                foreach (var child in byParent[s.Id])
                {
                    var childLatest = Latest(child, depth + 1);
                    if (childLatest > best) best = childLatest;
                }
            }
            return latest[s.Id] = best;
        }

        var rows = new List<SessionTreeRow>(sessions.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        List<string> Walk(WorkspaceSessionInfo s, int depth, bool visible)
        {
            var descendants = new List<string>();
            // Marking ids seen keeps cycles and shared ids from repeating. A node past MaxDepth
            // returns before being marked, so the orphan pass walks it as a root.
            if (depth > MaxDepth || !seen.Add(s.Id)) return descendants;
            var children = byParent[s.Id].OrderBy(c => c.CreatedUtc).ToList();
            // Only a node with children can be collapsed.
            var collapsed = children.Count > 0 && isCollapsed(s.Id);
            var rowIndex = rows.Count;
            // The parent's row goes in before its children to keep tree order. Its Descendants are
            // filled in after the walk.
            if (visible) rows.Add(new(s, depth, children.Count, Array.Empty<string>(), collapsed));
            foreach (var child in children)
            {
                if (seen.Contains(child.Id)) continue;
                descendants.Add(child.Id);
                // Collapsed subtrees add no rows, but their ids still appear in Descendants.
                descendants.AddRange(Walk(child, depth + 1, visible && !collapsed));
            }
            if (visible && descendants.Count > 0) rows[rowIndex] = rows[rowIndex] with { Descendants = descendants };
            return descendants;
        }
        foreach (var root in roots.OrderByDescending(s => Latest(s, 0))) Walk(root, 0, true);
        // Sessions in a parent cycle have no root; walk them as roots so none is hidden.
        foreach (var orphan in sessions.Where(s => !seen.Contains(s.Id)).OrderByDescending(s => s.LastActivityUtc))
            Walk(orphan, 0, true);
        return rows;
    }
}
