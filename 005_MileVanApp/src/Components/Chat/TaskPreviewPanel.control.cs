/*
 * Lets the user take control of the preview browser from the agent, send clicks, scrolls, text and
 * keys, and hand control back. The control service reports a TaskPreviewControlState with an owner
 * and an epoch. SetOwnership accepts only states for the current run whose epoch does not go
 * backwards, and drops input and image whenever ownership changes. Input goes only through a
 * HumanView, an observation bound to run, epoch and viewport, held in _input and checked by
 * reference before each action. Each action clears _input before sending and re-reads the control
 * state afterwards. It installs the returned observation only if control stayed with the user at
 * the same epoch and viewport.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Playwright;
using MileVan.Hosting.Projects;
using SydeTor.Abstractions.Computer;
using SydeTor.Coding.Projects;

namespace MileVan.App.Components.Chat;

public partial class TaskPreviewPanel
{
    private string OwnershipLabel => _ownership?.Owner switch
    {
        TaskPreviewOwner.App => "Agent controls the preview",
        TaskPreviewOwner.Human => "You control the preview",
        TaskPreviewOwner.PendingHuman => "Waiting for agent input to finish",
        TaskPreviewOwner.PendingApp => "Returning control to the agent",
        _ => "Preview control unavailable",
    };

    private bool SetOwnership(TaskPreviewRun run, TaskPreviewControlState state)
    {
        var previous = _ownership;
        // Example: with stored epoch 5 for this run, a state with epoch 4 throws, while epoch 5 or
        // 6 is accepted; a state for a different run always throws.
        if (state.Run != run || (previous is not null && previous.Run == run && state.Epoch < previous.Epoch))
            throw new InvalidOperationException("Preview control changed. Refresh before using it.");
        // True when there was no state, or the run, epoch or owner changed; input and image then
        // belong to an older ownership.
        var owned = previous is null || previous.Run != run || previous.Epoch != state.Epoch || previous.Owner != state.Owner;
        // An action in flight also drops input, but keeps the image because ownership itself is
        // unchanged.
        if (owned || state.ActionInFlight) ClearInput();
        if (owned) ClearFrame();
        // The returned flag lets the background poll re-render only on a real change.
        var changed = _ownership != state;
        _ownership = state;
        return changed;
    }

    private void ClearInput()
    {
        _input = null;
        _inputText = "";
    }

    /// <summary>
    /// Reference equality ties input to the exact view that was rendered, so a view replaced by a
    /// newer observation or cleared by ClearInput can no longer send input.
    /// </summary>
    private bool CurrentInput(HumanView view) =>
        ReferenceEquals(_input, view) && _run == view.Run && _viewport == view.Viewport &&
        _ownership is { Owner: TaskPreviewOwner.Human, ActionInFlight: false } ownership &&
        ownership.Epoch == view.Epoch;

    private async Task RefreshViewAsync(TaskPreviewRun run, CancellationToken token)
    {
        if (_run != run || !Current(token)) return;
        // Input and image are dropped before any await so nothing stale stays usable while the
        // refresh runs.
        ClearInput();
        ClearFrame();
        var control = Control;
        // Without a control service, refresh falls back to a plain screenshot.
        if (control is null)
        {
            await CaptureAsync(run, null, token);
            return;
        }
        var state = await Task.Run(() => control.StateAsync(run, token), token);
        if (!Current(token) || _run != run) return;
        SetOwnership(run, state);
        await ReadOwnedViewAsync(control, state, token);
    }

    private async Task ReadOwnedViewAsync(ITaskPreviewControl control, TaskPreviewControlState state, CancellationToken token)
    {
        // The agent's view is a read-only screenshot, and only the user's idle view is an
        // observation that enables input. Pending and in-flight states update only the status.
        if (state.Owner == TaskPreviewOwner.App)
        {
            await CaptureAsync(state.Run, null, token);
        }
        else if (state.Owner == TaskPreviewOwner.Human && !state.ActionInFlight)
        {
            // The viewport is captured before the await and compared after, so a viewport change
            // during observation discards the result.
            var viewport = _viewport;
            var observation = await Task.Run(() => control.ObserveHumanAsync(state.Run, state.Epoch, viewport, token), token);
            if (!Current(token) || _run != state.Run || _ownership != state || _viewport != viewport) return;
            SetObservation(state, viewport, observation);
            _status = "Use the preview to click, scroll or type.";
        }
        else
        {
            _status = state.ActionInFlight && state.Owner == TaskPreviewOwner.Human
                ? "Waiting for preview input to finish."
                : OwnershipLabel;
        }
    }

    private void SetObservation(TaskPreviewControlState state, TaskPreviewViewport viewport, ComputerObservation observation)
    {
        // An observation without a positive size, an image or an id cannot back input, so it is
        // raised as an error for RunAsync.
        if (observation.Width <= 0 || observation.Height <= 0 ||
            string.IsNullOrWhiteSpace(observation.PngBase64) || string.IsNullOrWhiteSpace(observation.ObservationId))
            throw new InvalidOperationException("A fresh preview image is unavailable. Refresh the preview.");
        _input = new HumanView(state.Run, state.Epoch, viewport, observation);
    }

    private Task ChangeOwnerAsync(TaskPreviewControlState displayed, bool take) =>
        RunAsync(take ? "Waiting for agent input to finish…" : "Returning control to the agent…", async token =>
        {
            var control = Control;
            // Proceeds only when the displayed epoch is still current and the owner is the one
            // being changed from: App for take, Human for return.
            if (control is null || _run != displayed.Run || _ownership is not { } current ||
                current.Epoch != displayed.Epoch ||
                current.Owner != (take ? TaskPreviewOwner.App : TaskPreviewOwner.Human)) return;
            ClearInput();
            ClearFrame();
            TaskPreviewControlState state;
            try
            {
                state = await Task.Run(() => take
                    ? control.TakeAsync(displayed.Run, displayed.Epoch, token)
                    : control.ReturnAsync(displayed.Run, displayed.Epoch, token), token);
            }
            catch
            {
                // After a failed change the owner is unknown, so ownership is cleared before the
                // error goes on to RunAsync.
                if (Current(token) && _run == displayed.Run) _ownership = null;
                throw;
            }
            if (!Current(token) || _run != displayed.Run) return;
            SetOwnership(displayed.Run, state);
            await ReadOwnedViewAsync(control, state, token);
        });

    private Task CaptureForDraftAsync(TaskPreviewControlState displayed) =>
        RunAsync("Capturing a draft reference…", async token =>
        {
            // Only while the user holds idle control; input is cleared and a screenshot frame is
            // captured that can be attached to the draft.
            if (_ownership is not { Owner: TaskPreviewOwner.Human, ActionInFlight: false } current ||
                current.Epoch != displayed.Epoch || _run != displayed.Run) return;
            ClearInput();
            await CaptureAsync(displayed.Run, null, token);
            if (Current(token) && _frame is not null)
                _status = "Preview captured. Attach it to your draft or resume input.";
        });

    private Task ClickHumanImageAsync(HumanView view, MouseEventArgs args) =>
        RunAsync("Clicking in the preview…", async token =>
        {
            if (!CurrentInput(view)) return;
            // The script result is scaled by the observation size as fractions; e.g. 0.25 and 0.5
            // on a 1280 by 800 observation give a click at 320, 400.
            var point = await JS.InvokeAsync<double[]>("milevan.previewPoint", token, _screen, args.ClientX, args.ClientY);
            // The view is checked again after the script call because another action may have
            // replaced it meanwhile.
            if (!Current(token) || !CurrentInput(view) || point is not { Length: 2 }) return;
            await SendInputAsync(view, Click(view, point[0] * view.Observation.Width, point[1] * view.Observation.Height), token);
        });

    private Task ClickHumanPointAsync(HumanView view) =>
        RunAsync("Clicking in the preview…", token =>
            CurrentInput(view) ? SendInputAsync(view, Click(view, _x, _y), token) : Task.CompletedTask);

    private static ComputerAction Click(HumanView view, double x, double y)
    {
        // Valid points run from 0 up to but excluding width and height, so a point on the right or
        // bottom edge is rejected.
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0 || y < 0 ||
            x >= view.Observation.Width || y >= view.Observation.Height)
            throw new InvalidOperationException("Choose a point inside the current preview.");
        return new ComputerAction("click") { X = x, Y = y, Button = "left" };
    }

    private Task ScrollHumanAsync(HumanView view, int direction) =>
        RunAsync("Scrolling the preview…", token =>
            SendInputAsync(view, new ComputerAction("scroll")
            {
                X = view.Observation.Width / 2d,
                Y = view.Observation.Height / 2d,
                ScrollY = direction * 360,
            }, token));

    private Task TypeHumanAsync(HumanView view) =>
        RunAsync("Typing in the preview…", token =>
        {
            var length = _inputText.Length;
            // Empty text or text over 16000 characters is not sent.
            if (length <= 0 || length > 16000) return Task.CompletedTask;
            return SendInputAsync(view, new ComputerAction("type") { Text = _inputText }, token);
        });

    private Task PreviewTextKeyAsync(HumanView view, KeyboardEventArgs args)
    {
        // Only a plain Enter submits the text; repeats, IME composition and any modifier key are
        // ignored.
        if (args.Key != "Enter" || args.Repeat || args.IsComposing || args.CtrlKey || args.MetaKey ||
            args.AltKey || args.ShiftKey) return Task.CompletedTask;
        return TypeHumanAsync(view);
    }

    private Task PressHumanKeyAsync(HumanView view) =>
        RunAsync("Sending a key to the preview…", token =>
        {
            // Only values from PreviewKeys are sent; a combined value such as Shift+Tab is split
            // into Shift and Tab.
            if (!PreviewKeys.Any(key => key.Value == _inputKey)) return Task.CompletedTask;
            return SendInputAsync(view, new ComputerAction("keypress") { Keys = _inputKey.Split('+') }, token);
        });

    private async Task SendInputAsync(HumanView view, ComputerAction action, CancellationToken token)
    {
        if (!Current(token) || !CurrentInput(view) || Control is not { } control) return;
        // Clearing first means the same view cannot send twice; each later action needs a newly
        // installed observation.
        ClearInput();
        ComputerActionResult result;
        try
        {
            // The observation id tells the service which image the action was aimed at.
            result = await Task.Run(() => control.ActHumanAsync(view.Run, view.Epoch, view.Observation.ObservationId, [action], token), token);
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException or IOException or PlaywrightException)
        {
            // Transport failures leave it unknown whether the action ran, so no state read follows
            // and the user is asked to check.
            if (Current(token) && _run == view.Run)
                _status = "The input outcome is uncertain. Refresh the preview and check what happened.";
            return;
        }
        if (!Current(token) || _run != view.Run) return;
        if (result.OutcomeUncertain)
        {
            _status = "The input outcome is uncertain. Refresh the preview and check what happened.";
            return;
        }
        // Reading state after the action records any ownership or epoch change before deciding
        // what to show.
        var state = await Task.Run(() => control.StateAsync(view.Run, token), token);
        if (!Current(token) || _run != view.Run) return;
        SetOwnership(view.Run, state);
        if (!result.Succeeded)
        {
            _status = result.CompletedActions > 0
                ? "Some input was applied. Refresh and check the preview."
                : "Input did not complete. Refresh before continuing.";
            return;
        }
        // The returned image is used only if the user still holds idle control at the same epoch
        // and viewport and its id is new; otherwise a refresh is asked for.
        if (state is { Owner: TaskPreviewOwner.Human, ActionInFlight: false } && state.Epoch == view.Epoch &&
            _viewport == view.Viewport && result.Observation is { } observation &&
            observation.ObservationId != view.Observation.ObservationId)
        {
            SetObservation(state, view.Viewport, observation);
            _status = "Preview updated.";
        }
        else
        {
            _status = "Input was applied. Refresh to see the current preview.";
        }
    }
}
