/*
 * Checks how sessions flatten into tree rows. Forks nest under their parent with a depth, and
 * roots are ordered by their subtree's activity. A collapsed parent hides its descendants but
 * still lists them on its row.
 */
using MileVan.Hosting;

namespace MileVan.Tests.Hosting;

public sealed class SessionTreeTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// activityHour sets both timestamps, one in minutes and one in hours after Start, so a larger
    /// value means later activity.
    /// </summary>
    private static WorkspaceSessionInfo Session(string id, int activityHour, string? parent = null) =>
        new(id, id, "/repo", Start.AddMinutes(activityHour), Start.AddHours(activityHour)) { ParentSessionId = parent };

    [Fact]
    public void Forks_nest_under_their_parent_and_roots_sort_by_their_busiest_subtree()
    {
        var rows = SessionTree.Flatten(
            [Session("quiet-root", 1), Session("busy-root", 5), Session("fork", 9, parent: "quiet-root"), Session("stray", 3, parent: "deleted")],
            _ => false);

        // The fork at hour 9 lifts quiet-root above busy-root at hour 5. stray's parent is not in
        // the list, so it stands as a root at depth 0.
        Assert.Equal(["quiet-root", "fork", "busy-root", "stray"], rows.Select(r => r.Session.Id));
        Assert.Equal([0, 1, 0, 0], rows.Select(r => r.Depth));
        Assert.Equal(["fork"], rows[0].Descendants);
    }

    [Fact]
    public void A_collapsed_parent_hides_its_subtree_but_still_counts_it()
    {
        var rows = SessionTree.Flatten(
            [Session("root", 1), Session("child", 2, parent: "root"), Session("grandchild", 3, parent: "child")],
            id => id == "root");

        var root = Assert.Single(rows);
        Assert.True(root.Collapsed && root.HasChildren);
        // The grandchild is listed too, so Descendants covers the whole subtree, not only direct
        // children.
        Assert.Equal(["child", "grandchild"], root.Descendants);
    }
}
