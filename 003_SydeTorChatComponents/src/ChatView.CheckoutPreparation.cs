/*
 * Shows the checkout setup state of one source in a Blazor panel and lets the user change it.
 * While the panel is active and current, OnParametersSet opens an Observation whose poll loop does
 * one full read, then reads only the run activity on each tick, and does a full read again when a
 * run reaches a new phase that is not running. Start, stop, inspect and restore go through
 * ChangeAsync, which marks the panel busy, calls the source on the thread pool and then rereads.
 * Every read and change takes a number from the observation's Request counter, and a result is
 * applied only while that number is still the latest and the observation is still live.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SydeTor.Chat.Components;

public partial class CheckoutPreparationPanel: ComponentBase, IDisposable
{
    /// <summary>
    /// Time between activity reads; the first full read happens at once, before the first tick.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(600);

    private Observation? _observation;
    /// <summary>
    /// The source that _selected belongs to, so that a chosen revision is dropped when a different
    /// source object is passed in.
    /// </summary>
    private ICheckoutPreparationSource? _selectionSource;
    private CheckoutPreparationView? _state;
    private CheckoutPreparationActivityView? _activity;
    /// <summary>
    /// Revision picked for restore; Guid.Empty means none or an unparsable choice.
    /// </summary>
    private Guid _selected;
    /// <summary>
    /// _busy holds the progress text of a running change; while it is non-null, reads are skipped
    /// and no other change can start.
    /// </summary>
    private string? _readError, _activityError, _actionError, _busy, _notice;
    private bool _disposed;

    [Parameter, EditorRequired] public ICheckoutPreparationSource Source { get; set; } = default!;

    /// <summary>
    /// Called on every liveness check, so a result that comes back after the panel stops being
    /// current is discarded.
    /// </summary>
    [Parameter, EditorRequired]
    public Func<bool> IsCurrent { get; set; } = default!;

    [Parameter] public bool Active { get; set; }

    /// <summary>
    /// Returns false when the command can no longer be opened, which is shown as an action error.
    /// </summary>
    [Parameter] public Func<CheckoutPreparationPendingCommandView, CancellationToken, Task<bool>>? OpenCommandRun { get; set; }

    [Parameter] public string ButtonClass { get; set; } = "sm-btn sc-btn";

    [Parameter] public string PrimaryButtonClass { get; set; } = "sm-btn sc-btn";

    [Parameter] public string InputClass { get; set; } = "sc-input";

    protected override void OnParametersSet()
    {
        if(_disposed)
            return;
        // Compared by reference, so a new source object resets the selection even if it points at
        // the same data.
        if(!ReferenceEquals(_selectionSource, Source))
        {
            _selectionSource = Source;
            _selected = Guid.Empty;
        }
        // An inactive or non-current panel cancels its polling and clears everything it showed.
        if(!Active || !IsCurrent())
        {
            ClearObservation();
            return;
        }
        // Parameter sets that keep the same source leave the running poll loop in place instead of
        // restarting it.
        if(ReferenceEquals(_observation?.Source, Source))
            return;

        ClearObservation();
        var observation = _observation =  new Observation(Source);
        // Not awaited; the loop ends through the observation's token when ClearObservation
        // disposes it.
        _ = PollAsync(observation);
    }

    /// <summary>
    /// Reference checks against both _observation and Source make results of a replaced observation
    /// count as stale.
    /// </summary>
    private bool IsLive(Observation observation) =>
        !_disposed && Active && IsCurrent() && ReferenceEquals(_observation, observation) && ReferenceEquals(Source, observation.Source);

    private async Task PollAsync(Observation observation)
    {
        try
        {
            using var timer = new PeriodicTimer(Interval);
            // InvokeAsync runs each refresh on the renderer's context, because
            // ConfigureAwait(false) below resumes the loop on the thread pool.
            await InvokeAsync(() => RefreshAsync(observation));
            while(await timer.WaitForNextTickAsync(observation.Token).ConfigureAwait(false))
                await InvokeAsync(() => RefreshActivityAsync(observation));
        }
        catch(Exception ex) when(observation.Token.IsCancellationRequested && (ex is OperationCanceledException or ObjectDisposedException)) { }
    }

    private async Task RefreshAsync(Observation observation)
    {
        // Skipped during a change or while another full read is in flight, so two full reads never
        // overlap.
        if(!IsLive(observation) || _busy is not null || observation.FullRequest is not null)
            return;
        // FullRequest also stops activity polls from taking a newer number, which would discard
        // this read.
        var request = ++observation.Request; observation.FullRequest = request;
        try
        {
            var state = await Task.Run(() => observation.Source.ReadAsync(observation.Token), observation.Token);
            // A change started meanwhile took a newer number, so this older result is dropped.
            if(!IsLive(observation) || request != observation.Request)
                return;
            // Nothing changed and no error is showing, so the render is skipped.
            if(_readError is null && _activityError is null && _activity == state.Activity && SameState(_state, state))
                return;
            _state = state; _activity = state.Activity; _readError = _activityError = null;
            StateHasChanged();
        }
        catch(Exception ex)
        {
            if(!IsLive(observation) || request != observation.Request)
                return;
            var error = SafeMessage(ex, "Setup could not be checked. Reopen the task or choose the folder again.");
            // Repeating the same error does not re-render on every attempt.
            if(_readError == error) return;
            _state = null; _readError = error;
            StateHasChanged();
        }
        finally
        {
            // ChangeAsync may have cleared this marker, and a newer full read may have set its
            // own, so only this read's own marker is cleared.
            if(observation.FullRequest == request)
                observation.FullRequest = null;
        }
    }

    private async Task RefreshActivityAsync(Observation observation)
    {
        if(!IsLive(observation) || _busy is not null || observation.FullRequest is not null)
            return;
        // Taking a newer number means any read or change result still pending with an older number
        // is discarded.
        var request = ++observation.Request;
        CheckoutPreparationActivityView? activity;
        try { activity = await Task.Run(() => observation.Source.ReadActivityAsync(observation.Token), observation.Token); }
        catch(Exception ex)
        {
            if(!IsLive(observation) || request != observation.Request)
                return;
            var error = SafeMessage(ex, "The current setup run could not be checked.");
            if(_activityError == error) return;
            _activity = null; _activityError = error; StateHasChanged();
            return;
        }
        if(!IsLive(observation) || request != observation.Request || (_activityError is null && _activity == activity))
            return;
        // A run that has just ended, or any new non-running activity, makes the cached state
        // outdated; for example, going from "running" to "passed" clears _state and triggers a
        // full read.
        var changed = activity is not null && !IsRunning(activity) && activity != _activity;
        _activity = activity; _activityError = null;
        if(changed) _state = null;
        StateHasChanged();
        if(changed) await RefreshAsync(observation);
    }

    private Task StartAsync(Observation observation, long version)
    {
        // The version must match the state on screen, and a start needs a state not awaiting
        // inspection and no run in progress.
        if(!CanChange(observation) || !HasVersion(version) || _state is not { NeedsInspection: false } || IsRunning(_activity))
            return Task.CompletedTask;
        return ChangeAsync(observation, "Starting setup…", "The start could not be confirmed. Check the current setup before trying again.",
            () => observation.Source.StartAsync(version));
    }

    private Task StopAsync(Observation observation, Guid runId)
    {
        // Only the run currently shown, and only while it is running, can be stopped.
        if(!CanChange(observation) || _activity is not { } activity || activity.RunId != runId || !IsRunning(activity))
            return Task.CompletedTask;
        return ChangeAsync(observation, "Stopping setup…", "The stop could not be confirmed. Check the current setup.",
            () => observation.Source.StopAsync(runId));
    }

    private Task InspectAsync(Observation observation, long version)
    {
        if(!CanChange(observation) || !HasVersion(version) || _state is not { NeedsInspection: true, CanInspect: true } || IsRunning(_activity))
            return Task.CompletedTask;
        return ChangeAsync(observation, "Inspecting the last command…", "The last command could not be verified. Setup stays on hold.",
            () => observation.Source.InspectAsync(version), "Last command verified.");
    }

    private async Task OpenCommandRunAsync(Observation observation, long version, CheckoutPreparationPendingCommandView pending)
    {
        // The pending command must still equal the one shown; otherwise nothing is opened and no
        // message is set.
        if(!CanChange(observation) || !HasVersion(version) || _state is not { NeedsInspection: true } state || state.PendingCommand != pending
            || OpenCommandRun is not { } opener)
        {
            return;
        }
        try
        {
            if(await opener(pending, observation.Token))
                return;
            if(IsLive(observation))
                _actionError = "This command is no longer in the task console. Its reference is under Command evidence.";
        }
        catch(Exception ex)
        {
            if(IsLive(observation))
                _actionError = SafeMessage(ex, "The command run could not be opened. Check Command evidence for its reference.");
        }
    }

    private Task RestoreAsync(Observation observation, long version, Guid selected)
    {
        // selected must still be the current dropdown choice, so a stale click does nothing.
        if(!CanChange(observation) || !HasVersion(version) || _state is not { } state || selected != _selected)
            return Task.CompletedTask;
        // The active revision, or any revision not marked compatible, cannot be restored, and
        // restore waits until no run is running and nothing needs inspection.
        if(state.NeedsInspection || IsRunning(_activity) || selected == state.ActiveRevisionId
            || !state.Revisions.Any(revision => revision.Id == selected && revision.Compatible))
        {
            _actionError = "Choose a compatible previous setup when no setup is running or needs inspection.";
            return Task.CompletedTask;
        }
        return ChangeAsync(observation, "Restoring setup…", "The saved setup could not be restored. Review the latest setup history.",
            () => observation.Source.RestoreAsync(version, selected), "Selected setup restored.");
    }

    /// <summary>
    /// An unresolved activity read error blocks changes, because whether a run is going on is
    /// unknown.
    /// </summary>
    private bool CanChange(Observation observation) => IsLive(observation) && _busy is null && _activityError is null;

    /// <summary>
    /// Also sets the action error when versions differ; with no state loaded the comparison is
    /// false, so this fails.
    /// </summary>
    private bool HasVersion(long version)
    {
        if(_state?.Version == version)
            return true;
        _actionError = "Setup changed. Review the latest setup before trying again.";
        return false;
    }

    private async Task ChangeAsync(
        Observation observation, string pending, string fallback, Func<Task> action, string? notice = null)
    {
        // The new number discards any read result still in flight, and clearing FullRequest lets
        // the final reread start even if that read has not finished.
        var request = ++observation.Request;
        observation.FullRequest = null;
        _busy = pending; _actionError = _notice = null;
        try
        {
            // Task.Run with a Func<Task> awaits the task the action returns, so failures of the
            // source call land in the catch below.
            await Task.Run(action);
            if(IsLive(observation))
                _notice = notice;
        }
        catch(Exception ex)
        {
            if(IsLive(observation))
                _actionError = SafeMessage(ex, fallback);
        }
        finally
        {
            // The busy text is reset and state reread only while live; ClearObservation resets
            // _busy otherwise.
            if(IsLive(observation))
            {
                _busy = null;
                await RefreshAsync(observation);
            }
        }
    }

    private void Select(Observation observation, ChangeEventArgs args)
    {
        if(!IsLive(observation))
            return;
        // A blank or invalid option value becomes Guid.Empty, which RestoreAsync treats as a
        // normal choice that must match a compatible revision.
        _selected = Guid.TryParse(args.Value?.ToString(), out var id) ? id : Guid.Empty;
        _notice = _actionError = null;
    }

    /// <summary>
    /// Revisions are compared element by element in order, so a reordered list counts as a change.
    /// </summary>
    private static bool SameState(CheckoutPreparationView? current, CheckoutPreparationView next) =>
        current is not null
            && current.Version == next.Version
            && current.ActiveRevisionId == next.ActiveRevisionId
            && current.NeedsInspection == next.NeedsInspection
            && current.CanInspect == next.CanInspect
            && current.PendingCommand == next.PendingCommand
            && current.Revisions.SequenceEqual(next.Revisions);

    /// <summary>
    /// True only when the active revision id appears in the list with Compatible set.
    /// </summary>
    private static bool HasCompatibleSetup(CheckoutPreparationView state) =>
        state.Revisions.Any(revision => revision.Id == state.ActiveRevisionId && revision.Compatible);

    /// <summary>
    /// Only InvalidOperationException messages are shown; ObjectDisposedException derives from it
    /// and is excluded, and every other exception uses the fallback text.
    /// </summary>
    private static string SafeMessage(Exception ex, string fallback) =>
        ex is InvalidOperationException && ex is not ObjectDisposedException && !string.IsNullOrWhiteSpace(ex.Message)
            ? ex.Message : fallback;

    /// <summary>
    /// A null activity or any other phase, such as "passed", counts as not running.
    /// </summary>
    private static bool IsRunning(CheckoutPreparationActivityView? activity) =>
        activity?.Phase is "planning" or "checking" or "running";

    /// <summary>
    /// "." is the checkout root itself; other paths are shown as given.
    /// </summary>
    private static string Folder(string relativeDirectory) =>
        relativeDirectory == "." ? "checkout root" : relativeDirectory;

    private static string PhaseLabel(CheckoutPreparationActivityView activity) => activity.Phase switch
    {
        "planning" => "Planning setup", "running" => "Running commands", "checking" => "Checking setup",
        "passed" => "Setup passed", "failed" => "Setup failed", "stopped" => "Setup stopped", _ => "Setup status unavailable"
    };

    private static string RevisionLabel(CheckoutPreparationView state, CheckoutPreparationRevisionView revision)
    {
        // The active revision is labelled "Current" even when it is not compatible.
        var status = revision.Id == state.ActiveRevisionId ? "Current" : revision.Compatible ? "Compatible" : "Unavailable";
        var route = revision.ActualRoute is null ? "" : " · Learned by " + ModelLabel(revision.ActualRoute);
        // Example: an active revision with a route reads like "<local time> · Current · Learned by
        // <lane> / <model>".
        return $"{revision.VerifiedAt.ToLocalTime():G} · {status}{route}";
    }

    private static string ModelLabel(CheckoutPreparationRouteView route) => route.Lane + " / " + route.Model;

    private void ClearObservation()
    {
        // The field is cleared before disposing, so IsLive fails for the old observation as soon
        // as its token is cancelled.
        var o = _observation; _observation = null; o?.Dispose();
        _state = null; _activity = null; _busy = _readError = _activityError = _actionError = _notice = null;
    }

    /// <summary>
    /// _disposed is set first so OnParametersSet and IsLive stop all further work.
    /// </summary>
    public void Dispose() { _disposed = true; ClearObservation(); }

    /// <summary>
    /// One polling session for one source: its token cancels the loop and source calls, Request
    /// numbers each read or change so only the latest result is applied, and FullRequest holds the
    /// number of the full read in flight, or null.
    /// </summary>
    private sealed class Observation: IDisposable
    {
        private readonly CancellationTokenSource _cancel = new();
        public Observation(ICheckoutPreparationSource source) { Source = source; Token = _cancel.Token; }
        public ICheckoutPreparationSource Source { get; }
        public CancellationToken Token { get; }
        public long Request { get; set; }
        public long? FullRequest { get; set; }
        public void Dispose() { _cancel.Cancel(); _cancel.Dispose(); }
    }
}
