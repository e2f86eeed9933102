/*
 * A Blazor page that searches the files of a repository, picked by the "task" query parameter or
 * else by the open project. SelectAsync loads a selection through the shared RepositoryFileSearch,
 * and the search, refresh and open actions all reuse that selection. Every action goes through
 * RunAsync, which cancels the previous operation so that only the newest one sets _result,
 * _progress and _error. Changes to AppState reload the page only when it is bound to a project,
 * not a task. Symbol mode pauses file searching.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.RepositorySearch;
using SydeTor.Services;

namespace MileVan.App.Components.Pages
{
    public partial class RepositorySearch : ComponentBase, IDisposable
    {
        string _query = "", _progress, _error;
        RepositoryFileMatch _match = RepositoryFileMatch.Fuzzy;
        bool _loaded, _disposed, _symbolMode;
        [SupplyParameterFromQuery(Name = "task")] public string TaskId { get; set; }
        [Inject] private IdeIntegration Ide { get; set; }
        [Inject] private AppState State { get; set; }
        RepositoryFileSearch _search;
        RepositorySearchSelection _selection;
        RepositoryFileSearchResult _result;
        CancellationTokenSource _operation;
        /// <summary>
        /// The task and project that were last selected, so SelectAsync can skip a reload when
        /// nothing has changed.
        /// </summary>
        string _identityTask, _identityProject;
        /// <summary>
        /// Null when AppState has no project open.
        /// </summary>
        string ProjectRoot => State.HasProject ? State.RepositoryRoot : null;
        protected override void OnInitialized()
        {
            _search = new(State.Paths, State.Sessions, State.WorkspaceOverridesForSessions);
            // Dispose removes this handler again.
            State.Changed += OnWorkspaceChanged;
        }
        protected override Task OnParametersSetAsync() => SelectAsync();
        void OnWorkspaceChanged()
        {
            // Pages bound to a task ignore project changes. InvokeAsync moves the reload onto the
            // component's dispatcher, because the event can be raised from outside it.
            if (TaskId is null && ProjectRoot != _identityProject)
                _ = InvokeAsync(async () => { await SelectAsync(); StateHasChanged(); });
        }
        Task SelectAsync()
        {
            // A task id wins; the project root is used only when no task is given.
            var task = TaskId; var project = task is null ? ProjectRoot : null;
            // OnParametersSetAsync calls this on every parameter set, and this check turns
            // repeated calls with the same identity into no-ops.
            if (_loaded && task == _identityTask && project == _identityProject) return Task.CompletedTask;
            _loaded = true;
            (_identityTask, _identityProject) = (task, project);
            // Cleared so that Search, Refresh and Open do nothing while the new selection is still
            // being read.
            _selection = null;
            return RunAsync("Reading the working folder…", async ct =>
            {
                var selected = await _search.SelectAsync(project, task, ct);
                // A newer operation cancelled this one, so its selection is out of date and is
                // dropped.
                if (ct.IsCancellationRequested) return;
                _selection = selected;
                if (!_symbolMode) await SearchCoreAsync(selected, ct);
            });
        }
        Task ShowFilesAsync()
        {
            if (!_symbolMode) return Task.CompletedTask;
            _symbolMode = false;
            return SearchAsync();
        }
        void ShowSymbols()
        {
            if (_symbolMode) return;
            // Stops any running file work but keeps the current results.
            Cancel();
            _symbolMode = true;
        }
        Task SearchAsync()
        {
            var selection = _selection;
            return selection is null ? Task.CompletedTask
                : RunAsync("Checking file matches…", ct => SearchCoreAsync(selection, ct));
        }
        Task RefreshAsync()
        {
            var selection = _selection;
            return selection is null ? Task.CompletedTask : RunAsync("Refreshing the local file index…", async ct =>
            {
                await _search.RefreshAsync(selection, ct);
                await SearchCoreAsync(selection, ct);
            });
        }
        async Task SearchCoreAsync(RepositorySearchSelection selection, CancellationToken ct)
        {
            var result = await _search.SearchAsync(selection, _query, _match, ct);
            // Results from a cancelled search are thrown away.
            if (!ct.IsCancellationRequested) _result = result;
        }
        Task OpenAsync(RepositoryFileSearchResult result, RepositoryIndexedFile file)
        {
            var selection = _selection;
            // The clicked result must still be the current one; a click on a list already replaced
            // by a newer search is ignored.
            return selection is null || !ReferenceEquals(_result, result) ? Task.CompletedTask
                : RunAsync("Checking the file…", async ct =>
                {
                    var path = await _search.ValidateOpenAsync(selection, result.Source, file, ct);
                    // Throwing here lets RunAsync swallow the cancellation silently.
                    ct.ThrowIfCancellationRequested();
                    if (!await Ide.OpenAsync(new(path), result.Source.WorkingRoot, ct) && !ct.IsCancellationRequested)
                        _error = "Could not open the file in your editor.";
                }, keepResults: true);
        }
        async Task RunAsync(string progress, Func<CancellationToken, Task> run, bool keepResults = false)
        {
            // No new work starts after Dispose.
            if (_disposed) return;
            // Only one operation runs at a time; starting one cancels the one before it.
            Cancel();
            var operation = new CancellationTokenSource();
            var token = operation.Token;
            _operation = operation; _progress = progress; _error = null;
            // Opening a file passes keepResults so the list stays visible.
            if (!keepResults) _result = null;
            // Cancellation of this token is swallowed; any other failure shows its message and
            // clears the results. The finally block clears _operation only when no newer call has
            // replaced it.
            try { await run(token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { if (!token.IsCancellationRequested) { _error = ex.Message; _result = null; } }
            finally { if (ReferenceEquals(_operation, operation)) _operation = null; operation.Dispose(); }
        }
        void Cancel() => _operation?.Cancel();
        /// <summary>
        /// Reasons not listed here fall through to the last label.
        /// </summary>
        static string ExclusionLabel(RepositoryFileExclusion reason) => reason switch
        {
            RepositoryFileExclusion.Ignored => "Git ignored files or folders",
            RepositoryFileExclusion.Generated => "Generated files",
            RepositoryFileExclusion.Symlink => "Filesystem links",
            RepositoryFileExclusion.Submodule => "Submodules or nested repositories",
            RepositoryFileExclusion.Binary => "Binary or non-UTF-8 files",
            RepositoryFileExclusion.TooLarge => "Files over 512 KB",
            RepositoryFileExclusion.Missing => "Tracked files missing from disk",
            RepositoryFileExclusion.Budget => "File count or size budget reached",
            _ => "Unreadable or changed during refresh",
        };
        /// <summary>
        /// Marks the page disposed first, so any later RunAsync calls return at once.
        /// </summary>
        public void Dispose() { _disposed = true; State.Changed -= OnWorkspaceChanged; Cancel(); }
    }
}
