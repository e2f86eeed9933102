/*
 * Drives the panel's lifecycle. Opening starts a cancellation lifetime and a three-second
 * background loop, reviews the task's launch setup and picks up a preview already running for it.
 * Starting asks for launch permission and may stop for the user to approve the command. Stopping,
 * refreshing, viewport changes, point inspection and attaching a capture to the draft follow the
 * same pattern. Every user action runs through RunAsync, which admits one at a time through _busy
 * and maps expected failures to status or error text. After each await, Current and run
 * comparisons decide whether a result may still be applied, so closing the panel or a changed
 * binding discards late results.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Playwright;
using MileVan.App.Services;
using MileVan.Hosting.Projects;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Projects;

namespace MileVan.App.Components.Chat;

public partial class TaskPreviewPanel
{
    private async Task ShowAsync()
    {
        // Opening twice, or while the binding is no longer current, does nothing.
        if (_open || !IsCurrent()) return;
        _open = true;
        if (OpenChanged.HasDelegate) await OpenChanged.InvokeAsync(true);
        var lifetime = _lifetime = new CancellationTokenSource();
        // The background loop is not awaited; it ends when Close cancels the lifetime.
        _ = ObserveAsync(lifetime.Token);
        await ReviewAsync();
    }

    /// <summary>
    /// Needs the panel open, the token not cancelled and the host's IsCurrent callback true;
    /// callers recheck it after every await.
    /// </summary>
    private bool Current(CancellationToken token) => _open && !token.IsCancellationRequested && IsCurrent();

    private Task ReviewAsync() => RunAsync("Checking preview setup…", async token =>
    {
        var scope = Binding;
        // Plan, approval and run are dropped before the await so nothing from an earlier review
        // stays usable if this one fails.
        _approval = _plan = null;
        ClearRun();
        var service = Preview;
        var review = await Task.Run(async () =>
        {
            var value = await service.ReviewAsync(scope.TaskId, scope.WorkingRoot, token);
            // The review must match the requested task and checkout, with working roots compared
            // through CodingAppPaths.Same.
            if (value.Binding.TaskId != scope.TaskId ||
                !CodingAppPaths.Same(value.Binding.WorkingRoot, scope.WorkingRoot))
                throw new InvalidOperationException("The reviewed launch belongs to a different task or checkout.");
            return value;
        }, token);
        if (!Current(token)) return;
        var running = await Task.Run(() => service.CurrentAsync(review.Binding, token), token);
        if (!Current(token)) return;
        // A running preview bound to another checkout is an error, not something to adopt.
        if (running is not null && running.Binding != review.Binding)
            throw new InvalidOperationException("The running preview belongs to a different checkout.");
        _plan = review;
        _run = running;
        if (running is not null) await RefreshViewAsync(running, token);
        else _status = review.ApprovedPlan is null ? "Prepare a launch plan for this task first." : "Ready to start this task’s preview.";
    });

    private Task PrepareSetupAsync() => RunAsync("Preparing setup request…", async token =>
    {
        // Only offered when the review found no approved plan.
        if (_plan is not { ApprovedPlan: null } || !Current(token)) return;
        await PrepareSetup();
        if (Current(token)) _status = "Setup request added to your draft. Send it when you’re ready.";
    });

    private Task StartAsync(TaskPreviewPlan plan, bool approved) => RunAsync("Starting preview…", async token =>
    {
        // An approved call must match the plan saved in _approval; nothing runs if a preview is
        // already up or the plan changed.
        if (_plan != plan || _run is not null || (approved && _approval != plan)) return;
        // The pending approval is consumed here, so each approval starts at most one launch
        // attempt.
        _approval = null;
        var service = Preview;
        var requestPermission = ReadPermission;
        var decision = await Task.Run(requestPermission, token);
        if (!Current(token)) return;
        if (decision.Verdict == CodingPermissionVerdict.Deny) throw new InvalidOperationException(decision.Reason);
        // An Ask verdict without approval parks the plan in _approval and waits for the user to
        // confirm the command.
        if (decision.Verdict == CodingPermissionVerdict.Ask && !approved)
        {
            _approval = plan;
            _status = "Review the launch command.";
            return;
        }
        // The callback runs just before launch. It returns to the render context to check that the
        // panel and plan are unchanged, then reads permission again. A launch whose permission
        // changed since the first read is refused.
        var value = await Task.Run(() => service.OpenAsync(plan, async launchToken =>
        {
            await InvokeAsync(() =>
            {
                launchToken.ThrowIfCancellationRequested();
                if (!Current(token) || _plan != plan)
                    throw new InvalidOperationException("The preview changed before launch.");
            });
            var current = requestPermission();
            if (current.Verdict == CodingPermissionVerdict.Deny ||
                (current.Verdict == CodingPermissionVerdict.Ask && !approved))
                throw new InvalidOperationException("Launch permissions changed. Review the launch again.");
        }, token), token);
        if (!Current(token)) return;
        if (value.Binding != plan.Binding)
            throw new InvalidOperationException("The launch returned a different task or checkout.");
        _run = value;
        await RefreshViewAsync(value, token);
    });

    private Task StopAsync(TaskPreviewRun run) => RunAsync("Stopping preview…", async token =>
    {
        if (_run != run) return;
        var service = Preview;
        // Frame, input and diagnostics are dropped before stopping; ClearRun follows only after
        // the service call completes.
        ClearFrame();
        ClearInput();
        ResetDiagnostics();
        await Task.Run(() => service.StopAsync(run, token), token);
        if (!Current(token)) return;
        ClearRun();
        _status = "Preview stopped.";
    });

    private Task RefreshAsync(TaskPreviewRun run) => RunAsync("Refreshing preview…", async token =>
    {
        await RefreshViewAsync(run, token);
    });

    private Task ChangeViewportAsync(TaskPreviewRun run, ChangeEventArgs args) =>
        RunAsync("Changing viewport…", token =>
            _run == run && Enum.TryParse<TaskPreviewViewport>(args.Value as string, out var viewport) &&
            Enum.IsDefined(viewport)
                ? (_viewport = viewport, RefreshViewAsync(run, token)).Item2
                : Task.CompletedTask);

    private Task InspectImageAsync(TaskPreviewFrame frame, MouseEventArgs args) => RunAsync("Inspecting element…", async token =>
    {
        if (_frame != frame) return;
        var point = await JS.InvokeAsync<double[]>("milevan.previewPoint", token, _screen, args.ClientX, args.ClientY);
        // As in the human view, the script result is treated as fractions and scaled by the
        // frame's width and height.
        if (Current(token) && point is { Length: 2 })
            await InspectCoreAsync(frame, point[0] * frame.Width, point[1] * frame.Height, token);
    });

    private Task InspectAsync(TaskPreviewFrame frame, double x, double y) =>
        RunAsync("Inspecting element…", token => InspectCoreAsync(frame, x, y, token));

    private Task InspectCoreAsync(TaskPreviewFrame frame, double x, double y, CancellationToken token)
    {
        // The point must lie inside the frame, from 0 up to but not including width and height.
        if (_frame != frame || !double.IsFinite(x) || !double.IsFinite(y) || x < 0 || y < 0 ||
            x >= frame.Width || y >= frame.Height)
            throw new InvalidOperationException("Choose a point inside the current screenshot.");
        // Inspection is a capture with a point tied to the frame's observation id.
        return CaptureAsync(frame.Run,
            new TaskPreviewPoint(frame.ObservationId, x, y), token);
    }

    private async Task CaptureAsync(TaskPreviewRun run, TaskPreviewPoint? point, CancellationToken token)
    {
        if (_run != run || !Current(token)) return;
        var viewport = _viewport;
        var service = Preview;
        // The old image is cleared first so a failed capture leaves no image shown.
        ClearFrame();
        var (captured, image) = await Task.Run(async () =>
        {
            var value = await service.CaptureAsync(run, viewport, point, token);
            // A capture for another run or viewport, with no size or with an empty image, is
            // rejected.
            if (value.Run != run || value.Viewport != viewport || value.Width <= 0 || value.Height <= 0 || value.Png.Length == 0)
                throw new InvalidOperationException("The preview changed during capture. Refresh it and try again.");
            return (value, "data:image/png;base64," + Convert.ToBase64String(value.Png));
        }, token);
        if (!Current(token)) return;
        _frame = captured;
        _image = image;
        // With a point but no element found, the status says so and the screenshot is still shown.
        _status = point is not null && captured.Element is null ? "No element at that point." : "Preview ready.";
    }

    private Task AttachAsync(TaskPreviewFrame frame, bool element) => RunAsync("Adding to draft…", async token =>
    {
        if (_frame != frame || _run != frame.Run) return;
        try { await Attach(frame, element, token); }
        catch { if (Current(token) && _frame == frame) ClearFrame(); throw; }
        if (Current(token)) _status = element ? "Element added to your draft." : "Screenshot and capture details added to your draft.";
    });

    private async Task RunAsync(string status, Func<CancellationToken, Task> work)
    {
        // While another action runs, new ones are dropped rather than queued.
        if (_busy || _lifetime is not { } lifetime || !Current(lifetime.Token)) return;
        var token = lifetime.Token;
        _busy = true;
        _error = null;
        _status = status;
        try { await work(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException or PlaywrightException)
        {
            // Timeouts and lost connections make the image and input stale, so both are cleared.
            if (!Current(token)) return;
            ClearFrame();
            ClearInput();
            _status = e is PlaywrightException ? "Preview connection lost. Refresh the preview." : "Preview timed out. Try again.";
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or JSException)
        {
            if (!Current(token)) return;
            // These failures keep the frame and show the exception message as the panel error.
            _error = e.Message;
            _status = "Preview needs attention.";
        }
        finally { if (Current(token)) _busy = false; }
    }

    private async Task ObserveAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                // Each tick runs on the renderer's context through InvokeAsync, so it sees the
                // same fields as event handlers; the run check comes before the diagnostics poll.
                await InvokeAsync(async () =>
                {
                    await CheckCurrentRunAsync(token);
                    await PollDiagnosticsAsync(token);
                });
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (InvalidOperationException) when (token.IsCancellationRequested) { }
    }

    private async Task CheckCurrentRunAsync(CancellationToken token)
    {
        if (!Current(token) || _busy || _run is not { } run) return;
        // Snapshots what is displayed. If frame, input or ownership changed across an await, a
        // user action happened and this poll's result is dropped.
        var displayedFrame = _frame;
        var displayedInput = _input;
        var displayedOwnership = _ownership;
        var service = Preview;
        var control = Control;
        try
        {
            var current = await Task.Run(() => service.CurrentAsync(run.Binding, token), token);
            if (!Current(token) || _busy || _run != run || _frame != displayedFrame ||
                _input != displayedInput || _ownership != displayedOwnership) return;
            // A different or missing running preview ends the displayed run.
            if (current != run)
            {
                ClearRun();
                _status = "Preview stopped or changed. Check preview setup.";
                StateHasChanged();
                return;
            }
            if (control is null) return;
            var state = await Task.Run(() => control.StateAsync(run, token), token);
            if (!Current(token) || _busy || _run != run || _frame != displayedFrame ||
                _input != displayedInput || _ownership != displayedOwnership) return;
            // Re-renders only when SetOwnership reports an actual change.
            if (SetOwnership(run, state)) StateHasChanged();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException or PlaywrightException)
        {
            if (!Current(token) || _busy || _run != run || _frame != displayedFrame ||
                _input != displayedInput || _ownership != displayedOwnership) return;
            ClearFrame();
            ClearInput();
            // After a failure the owner is unknown, so ownership is cleared along with image and
            // input.
            _ownership = null;
            _status = "Preview changed. Refresh to get a current screenshot.";
            StateHasChanged();
        }
    }

    /// <summary>
    /// Formats in UTC with the invariant culture, so the label does not depend on the user's
    /// locale.
    /// </summary>
    private static string UtcLabel(DateTimeOffset time) =>
        time.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture);

    private void ClearFrame()
    {
        _frame = null;
        _image = null;
    }

    /// <summary>
    /// Drops everything tied to a run, including diagnostics and checks, but keeps the plan and
    /// viewport.
    /// </summary>
    private void ClearRun()
    {
        _run = null;
        _ownership = null;
        ClearFrame();
        ClearInput();
        ResetDiagnostics();
        ResetChecks();
    }

    private async Task CloseFromUiAsync()
    {
        Close();
        if (OpenChanged.HasDelegate) await OpenChanged.InvokeAsync(false);
    }

    private void Close()
    {
        _open = _busy = false;
        // Cancelling the lifetime stops the background loop and makes every in-flight action fail
        // Current and discard its result.
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
        _plan = _approval = null;
        _viewport = TaskPreviewViewport.Desktop;
        ClearRun();
    }
}
