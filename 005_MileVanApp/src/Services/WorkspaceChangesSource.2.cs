/*
 * Adapts a workspace's Git working-tree reader to IChangesSource for the changes view. Each call
 * looks up WorkingTreeChangesReader in the host's services, passes a null working directory, and
 * maps the result into a ChangesSnapshot or a ChangesDiff.
 */
using SydeTor.Chat.Components;
using SydeTor.Coding.Tools;
using MileVan.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace MileVan.App.Services;

/// <summary>
/// Presents the changes view for one opened folder. It is read-only: file
/// status and diff use the live Git reader, never a mutable workspace method
/// or commit/revert/push.
/// </summary>
public sealed class WorkspaceChangesSource : IChangesSource
{
    public WorkspaceChangesSource(WorkspaceHost host)
    {
        Host = host;
    }

    public WorkspaceHost Host
    {
        get;
    }

    /// <summary>
    /// The reader is looked up again on every access, and an InvalidOperationException is thrown if
    /// it is not registered.
    /// </summary>
    private WorkingTreeChangesReader Reader => Host.Services.GetService<WorkingTreeChangesReader>()
        ?? throw new InvalidOperationException("git.status is not available.");

    public async Task<ChangesSnapshot> GetStatusAsync(CancellationToken ct)
    {
        var status = await Reader.GetStatusAsync(workingDirectory: null, ct).ConfigureAwait(false);
        return ToSnapshot(status);
    }

    public async Task<ChangesDiff> GetDiffAsync(ChangedFile file, CancellationToken ct)
    {
        var diff = await Reader.GetFileDiffAsync(workingDirectory: null, file.Path, file.Status, ct).ConfigureAwait(false);
        return new ChangesDiff(diff.Diff, diff.Truncated);
    }

    /// <summary>
    /// A non-null Error yields ChangesSnapshot.Failed and the entries are ignored; otherwise the
    /// branch, upstream, ahead and behind counts and each path/status pair are copied into a new
    /// list.
    /// </summary>
    public static ChangesSnapshot ToSnapshot(GitStatusTool.Output status) =>
        status.Error is null
            ? new ChangesSnapshot(
                status.Branch,
                status.Upstream,
                status.Ahead,
                status.Behind,
                status.Entries.Select(e => new ChangedFile(e.Path, e.Status)).ToList())
            : ChangesSnapshot.Failed(status.Error);
}
