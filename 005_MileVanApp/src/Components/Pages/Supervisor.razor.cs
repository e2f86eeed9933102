/*
 * Lists goals from the goal mailbox with their statuses and lets the user pick which ones
 * supervision covers. RefreshAsync refreshes supervision, loads each contact's goal off the UI
 * thread, and resets the selection from the current supervisor state. ConfigureAsync sends the
 * selection together with the generation it read before the call. A shared _busy flag keeps the
 * two methods from overlapping, and _disposed stops late results and re-renders after Dispose.
 */
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using SydeTor.Coding.Observability;
using SydeTor.Coding.Supervision;

namespace MileVan.App.Components.Pages;

public partial class Supervisor : ComponentBase, IDisposable
{
    [Inject] private AppState State { get; set; } = null!;
    private bool _busy;
    private bool _disposed;
    private List<GoalRow> _goals = [];
    private HashSet<Guid> _selected = [];
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        State.Changed += Changed;
        await RefreshAsync();
    }

    private void Changed()
    {
        if (!_disposed) _ = InvokeAsync(StateHasChanged);
    }

    private void Select(Guid id, bool selected)
    {
        if (selected) _selected.Add(id); else _selected.Remove(id);
    }

    private async Task RefreshAsync()
    {
        if (_busy || _disposed) return;
        _busy = true; _error = null;
        try
        {
            var rows = await Task.Run(async () =>
            {
                await State.RefreshSupervisionAsync();
                var loaded = new List<GoalRow>();
                foreach (var contact in await State.GoalMailbox.ListAsync())
                {
                    var goal = await State.Goals.GetAsync(contact.GoalId);
                    // Contacts whose goal lookup returns null are skipped.
                    if (goal is not null) loaded.Add(new(goal.Id, contact.Name,
                        goal.Status.ToString()));
                }
                return loaded;
            });
            // Results are dropped if the page was disposed during the load.
            if (_disposed) return; _goals = rows;
            // Replaces the selection with the goals supervision already covers, discarding any
            // unsaved ticks.
            _selected = State.SupervisorState.Goals.Select(g => g.Id).ToHashSet();
        }
        catch (Exception exception) { if (!_disposed) _error = exception.Message; }
        finally { _busy = false; }
    }

    private async Task ConfigureAsync(SupervisionMode mode)
    {
        if (_busy || _disposed) return;
        // Generation and selection are captured before the await, so later changes during the call
        // are not sent.
        var generation = State.SupervisorState.Generation;
        var selected = _selected.ToArray();
        _busy = true; _error = null;
        try
        {
            await Task.Run(() => State.ConfigureSupervisionAsync(
                generation, mode, selected));
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _busy = false; }
    }

    private sealed record GoalRow(Guid Id, string Title, string Status);

    public void Dispose()
    {
        _disposed = true;
        State.Changed -= Changed;
    }
}
