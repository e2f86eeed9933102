/*
 * Razor page logic that lists the C# projects for the current repository selection, searches
 * symbols within the chosen project, steps between symbol results and opens a hit in the editor.
 * Every asynchronous step goes through RunAsync, which cancels the previous operation so only the
 * latest one writes the shared fields. Each step re-checks its token after awaiting before it
 * stores anything. A change of Selection clears the project state and reloads the project list.
 */
namespace MileVan.App.Components.Pages;

using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Ide;
using SydeTor.Coding.RepositorySearch;

public partial class RepositorySymbols : ComponentBase, IDisposable
{
    [Inject] private IdeIntegration Ide { get; set; } = null!;

    [Parameter, EditorRequired]
    public RepositoryFileSearch Search { get; set; } = null!;

    [Parameter, EditorRequired]
    public RepositorySearchSelection Selection { get; set; } = null!;

    private RepositorySearchSelection? _selected;
    private RepositoryCSharpProjects _projects = new([], false);
    private string _project = "";
    private string _query = "";
    private RepositorySymbolResult? _result;
    private CancellationTokenSource? _operation;
    private string _progress = "";
    private string? _error;
    private bool _loaded;
    private bool _disposed;

    protected override Task OnParametersSetAsync()
    {
        // Reloads only when Selection differs from the last one handled, so a re-render with the
        // same selection does not fetch again.
        if (_selected == Selection)
        {
            return Task.CompletedTask;
        }

        _selected = Selection;
        _projects = new([], false);
        _project = "";
        _loaded = false;
        return LoadProjectsAsync();
    }

    private Task LoadProjectsAsync() =>
        RunAsync("Finding C# projects…", async ct =>
        {
            var projects = await Search.ListCSharpProjectsAsync(Selection, ct);

            ct.ThrowIfCancellationRequested();
            _projects = projects;
            _loaded = true;
            // Keeps the previous project if it is still listed; otherwise picks the only path when
            // there is exactly one (["a.csproj"] gives "a.csproj"), and clears the choice for zero
            // or several paths.
            if (!projects.Paths.Contains(_project, StringComparer.Ordinal))
            {
                _project = projects.Paths.Count == 1 ? projects.Paths[0] : "";
            }
        });

    private void SelectProject(ChangeEventArgs change)
    {
        // Cancels a running search so its result cannot land after the project has changed.
        Cancel();
        _project = change.Value as string ?? "";
        _result = null;
        _error = null;
    }

    private Task SearchAsync()
    {
        // Snapshots the inputs the search uses at the moment it is requested.
        var selection = Selection;
        var project = _project;
        var query = _query;
        return RunAsync("Checking saved C# source…", async ct =>
        {
            if (project.Length == 0)
                throw new InvalidOperationException("Choose a C# project first.");
            var result = await Search.SearchCSharpSymbolsAsync(selection,
                project, query, ct);

            ct.ThrowIfCancellationRequested();
            _result = result;
        });
    }

    private Task NavigateAsync(
        RepositorySymbolResult current,
        RepositorySymbolHit hit,
        RepositorySymbolAction action)
    {
        // Ignores clicks on a result list that has since been replaced.
        if (!ReferenceEquals(current, _result)) return Task.CompletedTask;

        return RunAsync("Checking symbol locations…", async ct =>
        {
            var result = await Search.NavigateCSharpSymbolAsync(
                Selection, current.Revision, hit.Location, action, ct);

            ct.ThrowIfCancellationRequested();
            _result = result;
        });
    }

    private Task OpenAsync(
        RepositorySymbolResult current,
        RepositorySymbolHit hit)
    {
        if (!ReferenceEquals(current, _result))
            return Task.CompletedTask;

        return RunAsync("Checking the source location…", async ct =>
        {
            var location = hit.Location;
            var path = await Search.ValidateSymbolOpenAsync(
                Selection, current.Revision, location, ct);

            ct.ThrowIfCancellationRequested();
            // Reports a failure only when the editor declines and the open was not cancelled;
            // keepResults leaves the current hits on screen.
            if (!await Ide.OpenAsync(
                    new EditorTarget(path, location.Line, location.Column),
                    current.Revision.Source.WorkingRoot,
                    ct)
                && !ct.IsCancellationRequested)
            {
                _error = "Could not open this location in your editor.";
            }
        }, keepResults: true);
    }

    private async Task RunAsync(
        string progress,
        Func<CancellationToken, Task> action,
        bool keepResults = false)
    {
        // No new work starts once the component has been disposed.
        if (_disposed) return;
        Cancel();
        using var operation = new CancellationTokenSource();
        var token = operation.Token;
        _operation = operation;
        _progress = progress;
        _error = null;
        if (!keepResults)
            _result = null;
        try
        {
            await action(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
            {
                _error = ex.Message;
                _result = null;
            }
        }
        finally
        {
            // A newer run may already have replaced _operation, so it is cleared only while it
            // still refers to this run.
            if (ReferenceEquals(_operation, operation))
                _operation = null;
        }
    }

    private void Cancel() => _operation?.Cancel();

    public void Dispose()
    {
        _disposed = true;
        Cancel();
    }
}
