using SydeTor.Missions;

namespace MileVan.Hosting;

/// <summary>The app's scratch roots: the task worktrees, the self-improvement checkouts and the task integration and snapshot scratch folders in its data folder.</summary>
public sealed class MileVanOwnedScratchRoots(MileVanDataPaths paths) : IOwnedScratchRoots
{
    /// <inheritdoc/>
    public IReadOnlyList<string> Roots { get; } =
    [
        paths.WorktreesDirectory,
        paths.SelfImprovementDirectory,
        Path.Combine(paths.RootDirectory, "task-worktree-scratch"),
        Path.Combine(paths.RootDirectory, "task-worktree-snapshots"),
    ];
}
