/*
 * Lets a caller search the files and C# symbols of either the open project or a task's worktree.
 * SelectAsync resolves a selection once, and every later call runs on the thread pool. Each call
 * hands the file index or symbol search a callback that resolves the task's workspace again, so a
 * task that is deleted or moved mid-operation raises TaskWorktreeUnavailableException. The file
 * index and the symbol search share the cache's root folder.
 */
using SydeTor.Coding;
using SydeTor.Coding.RepositorySearch;
using SydeTor.Coding.Agents;
using Microsoft.Extensions.Options;
using MileVan.Hosting.Improvement;

namespace MileVan.Hosting;

/// <summary>
/// A null Session marks an open-project selection, for which revalidation does nothing.
/// </summary>
public sealed record RepositorySearchSelection(string Label, CodingWorkspace Workspace, WorkspaceSessionInfo? Session);

public sealed class RepositoryFileSearch
{
    private readonly WorkspaceSessionCatalog _sessions;
    private readonly SessionWorkspaceOverrides? _overrides;
    private readonly RepositoryFileIndex _index;
    private readonly RepositorySymbolSearch _symbols;
    /// <summary>
    /// The index is given the cache for persistence, and both searchers share the same root folder.
    /// </summary>
    public RepositoryFileSearch(MileVanDataPaths paths, WorkspaceSessionCatalog sessions, SessionWorkspaceOverrides? overrides = null)
    {
        _sessions = sessions; _overrides = overrides;
        var cache = new RepositoryFileIndexCache(paths);
        _index = new RepositoryFileIndex(cache, cache.Root);
        _symbols = new RepositorySymbolSearch(cache.Root);
    }

    /// <summary>
    /// A null taskId selects the open project, which needs a non-blank root and no further checks.
    /// Otherwise the id is validated, the task is looked up, and its workspace is resolved and
    /// checked.
    /// </summary>
    public Task<RepositorySearchSelection> SelectAsync(string? projectRoot, string? taskId, CancellationToken ct = default) => Task.Run(async () =>
    {
        if (taskId is null)
        {
            if (string.IsNullOrWhiteSpace(projectRoot)) throw new InvalidOperationException("Open a Git project to search its files.");
            return new RepositorySearchSelection("Open project", new CodingWorkspace { RepositoryRoot = projectRoot }, null);
        }
        StorageIds.Validate(taskId, "conversationId");
        // A missing task throws instead of producing a selection.
        var task = await _sessions.ObserveAsync(taskId, ct).ConfigureAwait(false)
            ?? throw new TaskWorktreeUnavailableException("This task is unavailable or was deleted.");
        var workspace = await ResolveTaskAsync(task, ct).ConfigureAwait(false);
        return new RepositorySearchSelection(task.Title, workspace, task);
    }, ct);

    /// <summary>
    /// The query and match mode pass through unchanged; the callback lets the index re-check the
    /// selection while it works.
    /// </summary>
    public Task<RepositoryFileSearchResult> SearchAsync(
        RepositorySearchSelection selected,
        string query,
        RepositoryFileMatch match,
        CancellationToken ct = default) => Task.Run(() => _index.SearchAsync(
            selected.Workspace,
            query,
            match,
            token => ValidateSelectionAsync(selected, token),
            ct), ct);

    public Task<RepositoryIndexSnapshot> RefreshAsync(RepositorySearchSelection selected, CancellationToken ct = default) => Task.Run(() => _index.RefreshAsync(
        selected.Workspace,
        token => ValidateSelectionAsync(selected, token),
        ct), ct);

    public Task<string> ValidateOpenAsync(
        RepositorySearchSelection selected,
        RepositoryIndexSource source,
        RepositoryIndexedFile file,
        CancellationToken ct = default) => Task.Run(() => _index.ValidateOpenAsync(
        selected.Workspace,
        source,
        file,
        token => ValidateSelectionAsync(selected, token),
        ct), ct);

    public Task<RepositoryCSharpProjects> ListCSharpProjectsAsync(RepositorySearchSelection selected, CancellationToken ct = default) =>
        Task.Run(() => _symbols.ListProjectsAsync(selected.Workspace, token => ValidateSelectionAsync(selected, token), ct), ct);

    public Task<RepositorySymbolResult> SearchCSharpSymbolsAsync(
        RepositorySearchSelection selected, string projectPath, string query, CancellationToken ct = default) =>
        Task.Run(() => _symbols.SearchAsync(selected.Workspace, projectPath, query, token => ValidateSelectionAsync(selected, token), ct), ct);

    public Task<RepositorySymbolResult> NavigateCSharpSymbolAsync(
        RepositorySearchSelection selected, RepositorySymbolRevision revision, RepositorySymbolLocation? location,
        RepositorySymbolAction action, CancellationToken ct = default) =>
        Task.Run(() => _symbols.NavigateAsync(selected.Workspace, revision, location, action,
            token => ValidateSelectionAsync(selected, token), ct), ct);

    public Task<string> ValidateSymbolOpenAsync(
        RepositorySearchSelection selected, RepositorySymbolRevision revision, RepositorySymbolLocation location,
        CancellationToken ct = default) =>
        Task.Run(() => _symbols.ValidateOpenAsync(selected.Workspace, revision, location,
            token => ValidateSelectionAsync(selected, token), ct), ct);

    /// <summary>
    /// A resolver is built for each call from the task's repository root. After resolving, the task
    /// is read again and its created time, working root, repository root and worktree are compared
    /// with the captured values. For example, if the worktree changed from A to B after
    /// SelectAsync, the mismatch throws. Deletion between the two reads also throws.
    /// </summary>
    private async Task<CodingWorkspace> ResolveTaskAsync(WorkspaceSessionInfo task, CancellationToken ct)
    {
        var resolver = new SessionCodingWorkspaceResolver(_sessions, Options.Create(new CodingOptions { RepositoryRoot = task.RepositoryRoot }), _overrides);
        var workspace = await resolver.ResolveAsync(task.Id, ct).ConfigureAwait(false);
        var current = await _sessions.ObserveAsync(task.Id, ct).ConfigureAwait(false);
        if (workspace is null || current is null || current.CreatedUtc != task.CreatedUtc || current.WorkingRoot != task.WorkingRoot ||
            current.RepositoryRoot != task.RepositoryRoot || current.TaskWorktree != task.TaskWorktree || workspace.TaskWorktree != task.TaskWorktree)
            throw new TaskWorktreeUnavailableException("The task's workspace changed or the task was deleted.");
        return workspace;
    }

    private async Task ValidateSelectionAsync(RepositorySearchSelection selected, CancellationToken ct)
    {
        // Open-project selections have no session to recheck.
        if (selected.Session is null) return;
        var current = await ResolveTaskAsync(selected.Session, ct).ConfigureAwait(false);
        // Even when every session field matches, a resolved root that differs from the one
        // captured at selection time fails.
        if (selected.Workspace.FullRoot != current.FullRoot)
            throw new TaskWorktreeUnavailableException("The task's working folder changed. Open its search again.");
    }
}
