using System.IO;
using SydeTor.Chat.Components;
using SydeTor.Coding.Tools;
using GitStatusEntry = SydeTor.Coding.Tools.GitStatusTool.Entry;
using GitStatusOutput = SydeTor.Coding.Tools.GitStatusTool.Output;

namespace MileVan.App.Services;

/// <summary>
/// Workspace-backed git projection for the shared change review. It detects
/// the repository and drives git through the host's path-confined, argument
/// vector process runner (no shell text, no write or network operations).
/// </summary>
public sealed class WorkspaceChangesSource(
    WorkingTreeChangesReader? reader,
    string? workspaceRoot,
    Func<CancellationToken, Task>? validateWorkspace = null) : IChangesSource
{
    /// <summary>
    /// A null reader is accepted at construction; the error is raised on first use.
    /// </summary>
    private WorkingTreeChangesReader Reader =>
        reader ?? throw new InvalidOperationException("git.status is not available.");
    public async Task<ChangesSnapshot> GetStatusAsync(CancellationToken ct)
    {
        // The folder is checked on every call, so a folder removed later gives a
        // DirectoryNotFoundException instead of a git run.
        string root = RequireWorkspaceRoot();
        // The validation callback is awaited before each git call, never after.
        if (validateWorkspace is not null)
            await validateWorkspace(ct).ConfigureAwait(false);
        var snapshot = ToSnapshot(await Reader.GetStatusAsync(root, ct).ConfigureAwait(false));
        // Each file carries its checkout and the hashes of its committed and working bytes, so a
        // review of it can tell whether it still stands at the revision it saw.
        var files = new List<ChangedFile>(snapshot.Files.Count);
        foreach (var file in snapshot.Files)
        {
            var (previous, current) = await Reader.GetFileHashesAsync(root, file.Path, file.OriginalPath, ct).ConfigureAwait(false);
            files.Add(file with { RepositoryRoot = root, PreviousSha256 = previous, Sha256 = current });
        }
        return snapshot with { Files = files };
    }

    public async Task<ChangesDiff> GetDiffAsync(ChangedFile file, CancellationToken ct)
    {
        string root = RequireWorkspaceRoot();
        if (validateWorkspace is not null)
            await validateWorkspace(ct).ConfigureAwait(false);
        WorkingTreeFileDiff diff = await Reader.GetFileDiffAsync(
            root, file.Path, file.Status, ct).ConfigureAwait(false);
        // Truncated is passed through so the review can show that the diff is partial.
        return new ChangesDiff(diff.Diff, diff.Truncated);
    }

    private string RequireWorkspaceRoot() =>
        workspaceRoot is not null && Directory.Exists(workspaceRoot)
            ? workspaceRoot
            : throw new DirectoryNotFoundException(workspaceRoot is null
                ? "The session's working folder is unavailable."
                : "The session's working folder is unavailable: " + workspaceRoot);

    public static ChangesSnapshot ToSnapshot(GitStatusOutput status)
    {
        // When Error is set, the entries are ignored and a failed snapshot is returned.
        return status.Error is null
            ? new ChangesSnapshot(
                status.Branch,
                status.Upstream,
                status.Ahead,
                status.Behind,
                status.Entries.Select(e => new ChangedFile(e.Path, e.Status, e.OriginalPath)).ToList())
            : ChangesSnapshot.Failed(status.Error);
    }
}
