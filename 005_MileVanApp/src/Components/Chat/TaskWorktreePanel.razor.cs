/*
 * Backs a Blazor panel that compares, opens in an editor, integrates and removes a task's worktree
 * through AppState and IdeIntegration. Every action runs inside RunAsync, which ignores clicks
 * while another action is running, clears the previous message and error, and shows any
 * exception's message as the error. Integration needs an earlier comparison whose review allows
 * it. A successful integration or removal notifies the parent through OnChanged.
 */
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using SydeTor.Coding.Agents;

namespace MileVan.App.Components.Chat;

/// <summary>Task-owned worktree summary, inspection, and integration.</summary>
public partial class TaskWorktreePanel
{
    private TaskWorktreeReview? _review;
    private string? _message;
    private string? _error;
    private bool _busy;

    [Parameter, EditorRequired]
    public string SessionId { get; set; } = "";

    [Parameter, EditorRequired]
    public TaskWorktreeBinding Binding { get; set; } = null!;

    [Parameter]
    public bool Running { get; set; }

    [Parameter]
    public EventCallback OnChanged { get; set; }

    [Inject]
    private IdeIntegration Ide { get; set; } = null!;

    [Inject]
    private AppState State { get; set; } = null!;

    private Task CompareAsync() => RunAsync(async () =>
    {
        // Clearing first means a failed comparison leaves no stale review that could still be
        // integrated.
        _review = null;
        _review = await State.ReviewTaskWorktreeAsync(SessionId, Binding);
    });

    private Task OpenEditorAsync() => RunAsync(async () =>
    {
        string root = await State.ReadTaskWorkingRootAsync(SessionId, Binding);
        if (!await Ide.OpenWorkspaceAsync(root))
        {
            _error = "Could not open the worktree in your editor.";
        }
    });

    private Task IntegrateAsync() => RunAsync(async () =>
    {
        // Takes a copy before clearing, so each integration needs a fresh comparison and one
        // review is never applied twice.
        TaskWorktreeReview? review = _review;
        if (review is null || !review.CanIntegrate)
        {
            return;
        }

        _review = null;
        await State.IntegrateTaskWorktreeAsync(SessionId, Binding, review);
        _message = "Fast-forwarded the destination to the reviewed commit.";
        await OnChanged.InvokeAsync();
    });

    private Task RemoveAsync() => RunAsync(async () =>
    {
        _review = null;
        AgentWorktreeCleanup result = await State.RemoveTaskWorktreeAsync(SessionId, Binding);
        _message = result.Message;
        if (result.Removed)
        {
            await OnChanged.InvokeAsync();
        }
    });

    private async Task RunAsync(Func<Task> operation)
    {
        // A click that arrives while an action is still running is dropped, not queued.
        if (_busy)
        {
            return;
        }

        _busy = true;
        _message = _error = null;
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            // The exception's message becomes the visible error, and _busy is reset in finally, so
            // the panel stays usable after a failure.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
