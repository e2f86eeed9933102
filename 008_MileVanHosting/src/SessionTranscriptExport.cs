/*
 * Writes a session's transcript to a Markdown file and reports the path written and the message
 * count. A blank request goes to a default folder, and a fully qualified path is written as given.
 * A relative path is resolved against the session's working root inside a workspace action that
 * the catalog runs. Within that action the task checkout is checked before anything is written.
 * Every branch writes through one helper, which creates missing folders.
 */
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Prompting;

namespace MileVan.Hosting;

/// <summary>A written transcript export.</summary>
public sealed record SessionTranscriptExportResult(string Path, int MessageCount);

/// <summary>
/// Exports a session's transcript as Markdown. Absolute paths are written directly; relative paths are
/// resolved against the session's working folder and written inside the catalog's workspace action.
/// </summary>
public static class SessionTranscriptExport
{
    public static async Task<SessionTranscriptExportResult?> WriteAsync(
        WorkspaceSessionCatalog catalog, SydeTor.Agent.ToolUseEngine.IAgentSessionStore store, string id,
        string requestedPath, string? defaultFolder,
        Func<CancellationToken, Task<CodingWorkspace?>> readWorkspace,
        CancellationToken ct = default)
    {
        var session = await catalog.GetAsync(id, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("This session was deleted.");
        var messages = await store.LoadAsync(id, ct).ConfigureAwait(false);
        // An empty transcript returns null and writes no file, which callers can tell apart from a
        // thrown error.
        if (messages.Count == 0)
        {
            return null;
        }

        string markdown = TranscriptExporter.ToMarkdown(messages, session.Title);
        // A blank request skips the workspace checks and uses the default folder with a file name
        // suggested from the session title.
        if (string.IsNullOrWhiteSpace(requestedPath))
        {
            if (defaultFolder is null)
            {
                throw new InvalidOperationException("The session's export folder is unavailable.");
            }
            return await WriteCheckedAsync(Path.Combine(defaultFolder,
                TranscriptExporter.SuggestFileName(session.Title)), markdown, messages.Count, ct)
                .ConfigureAwait(false);
        }
        // Whitespace is trimmed first and then surrounding quotes, so `  "notes.md" ` becomes
        // notes.md, while input made only of quotes fails the next check.
        string requested = requestedPath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(requested))
        {
            throw new ArgumentException("Enter a file name for the export.");
        }
        if (Path.IsPathFullyQualified(requested))
        {
            return await WriteCheckedAsync(Path.GetFullPath(requested), markdown, messages.Count, ct)
                .ConfigureAwait(false);
        }
        var workspace = await readWorkspace(ct).ConfigureAwait(false);
        var binding = session.TaskWorktree;
        // The root is chosen in this order: the task worktree's root, the open workspace's root,
        // the session's working root and then its repository root.
        string workingRoot = binding?.Worktree.WorkingRoot ?? workspace?.FullRoot ?? session.WorkingRoot
            ?? session.RepositoryRoot;
        try
        {
            return await catalog.RunSessionWorkspaceActionAsync(session, workingRoot, async () =>
            {
                // If the open workspace records a task checkout other than the session's binding,
                // the export stops so it is not written into the wrong checkout.
                if (workspace is not null && workspace.TaskWorktree != binding)
                {
                    throw new TaskWorktreeUnavailableException(
                        "The task's recorded checkout changed. Reopen the task before continuing.");
                }
                if (binding is not null)
                {
                    await TaskWorktrees.ValidateBindingAsync(binding, ct).ConfigureAwait(false);
                }
                // Because && binds before ||, this fails when there is neither a binding nor a
                // workspace, or when the chosen folder no longer exists.
                if (binding is null && workspace is null || !Directory.Exists(workingRoot))
                {
                    throw new DirectoryNotFoundException("The session's working folder is unavailable.");
                }
                // The relative path is resolved against the root, so out/t.md under /repo becomes
                // /repo/out/t.md.
                return await WriteCheckedAsync(Path.GetFullPath(requested, workingRoot), markdown,
                    messages.Count, ct).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            // A timeout is rethrown as InvalidOperationException with the same message, matching
            // the other failures this method raises.
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    private static async Task<SessionTranscriptExportResult> WriteCheckedAsync(
        string target, string markdown, int messages, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Missing parent folders are created first, and WriteAllTextAsync replaces any file
        // already at the target.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await File.WriteAllTextAsync(target, markdown, ct).ConfigureAwait(false);
        return new(target, messages);
    }
}
