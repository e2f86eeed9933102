/*
 * Blazor component that gives one task a composer for background shell commands, a row of run
 * chips with an output viewer, a project command panel and a terminal panel. OnParametersSet binds
 * it to an ITaskCommandControl through a CommandScope, which is rebuilt with all pane state reset
 * whenever the control, task id or attachment generation changes. Control change events and UI
 * actions call QueueRefresh, which merges bursts into one delayed RefreshAsync. RefreshAsync reads
 * the run list, the selected output and the working-folder binding off the UI thread, then applies
 * each part only if its revision counter has not moved. Every callback captures its scope and is
 * dropped by CanUse once that scope is stale, and at most one of the three panes is open at a
 * time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Tools;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Task-scoped shell-run controls owned by the task chat.
/// </summary>
public class BackgroundShellStrip : ComponentBase, IDisposable
{
    /// <summary>Task whose privileged command control is mounted here.</summary>
    [Parameter, EditorRequired] public string SessionId { get; set; } = "";
    /// <summary>
    /// Control for the task; a scope is created only when its TaskId equals SessionId, otherwise
    /// nothing renders.
    /// </summary>
    [Parameter, EditorRequired] public ITaskCommandControl? Control { get; set; }
    /// <summary>
    /// A changed value discards the scope and every pane, draft and output, even when the control
    /// and session stay the same.
    /// </summary>
    [Parameter] public int AttachmentGeneration { get; set; }
    /// <summary>
    /// A change re-checks the working folder while the composer is open, and remounts the project
    /// panel because that panel is keyed by this value.
    /// </summary>
    [Parameter] public int CheckoutRevision { get; set; }
    /// <summary>
    /// Host veto used by CanUse; a null delegate counts as current, and returning false blocks
    /// every action and refresh result.
    /// </summary>
    [Parameter] public Func<bool>? IsCurrent { get; set; }
    /// <summary>
    /// When true, the strip renders nothing unless a pane is open or runs exist, and it shows a
    /// collapse button while a pane is open.
    /// </summary>
    [Parameter] public bool HideEntryWhenClosed { get; set; }
    /// <summary>
    /// Raised without awaiting when a pane toggles or the number of runs changes, so the host can
    /// update its own triggers and counts.
    /// </summary>
    [Parameter] public EventCallback StateChanged { get; set; }
    /// <summary>
    /// Current attachment; null before a matching control arrives and after ReleaseScope. Callbacks
    /// compare their captured scope with it by reference.
    /// </summary>
    private CommandScope? _scope;

    private int _checkoutRevision;
    private bool _open;
    private bool _terminalOpen;
    private bool _projectOpen;
    /// <summary>
    /// Set on the first project open and never cleared until reset, so the project panel stays
    /// mounted while hidden.
    /// </summary>
    private bool _projectVisited;
    private string _command = "";
    private string _search = "";
    /// <summary>
    /// Each counter is captured before async work and compared afterwards, so a result that arrives
    /// after a newer request is dropped; CheckBinding bumps this one.
    /// </summary>
    private int _bindingRevision;
    /// <summary>
    /// Bumped by each edit and start, so a Run click rendered with older text is rejected.
    /// </summary>
    private int _draftRevision;
    /// <summary>
    /// Bumped when the selection or search changes, so output read for an earlier selection or
    /// query is not shown.
    /// </summary>
    private int _outputRevision;
    /// <summary>
    /// Bumped by starts, stops, removals and project promotions, so an older in-flight list cannot
    /// overwrite the rows or reset the selection.
    /// </summary>
    private int _listRevision;
    /// <summary>
    /// True until the first list refresh lands, which keeps the empty-list hint hidden while
    /// loading.
    /// </summary>
    private bool _loadingRuns;
    private bool _checkingBinding;
    private bool _starting;
    private bool _changingRun;
    private bool _outputUnavailable;
    private string? _error;
    private string? _bindingMessage;
    /// <summary>
    /// Null until a binding read succeeds; the Run button stays disabled while it is null.
    /// </summary>
    private TaskCommandBinding? _binding;
    private IReadOnlyList<BackgroundShellInfo> _runs = [];
    private TaskCommandOutput? _output;

    /// <summary>True while this strip owns the command composer panel.</summary>
    public bool IsCommandOpen => _open;
    /// <summary>True while this strip owns project command actions.</summary>
    public bool IsProjectOpen => _projectOpen;
    /// <summary>True while this strip owns the task terminal panel.</summary>
    public bool IsTerminalOpen => _terminalOpen;
    /// <summary>Number of visible task-owned background shell runs.</summary>
    public int RunCount => _runs.Count;
    /// <summary>Number of visible task-owned shell runs that are still running.</summary>
    public int RunningCount => _runs.Count(run => run.IsRunning);
    /// <summary>
    /// Used only to decide whether a HideEntryWhenClosed strip renders anything at all.
    /// </summary>
    private bool HasVisibleContent => _open || _projectOpen || _terminalOpen || _runs.Count > 0;

    /// <summary>Toggles the shell composer behind the task header trigger.</summary>
    public void ToggleCommandFromHost()
    {
        // Reads the field once, so the check and the call use the same scope.
        var scope = _scope;
        // Without an attached control the host trigger does nothing.
        if (scope is null) return;
        TogglePanel(scope);
        // Host calls do not arrive through this component's own event callbacks, so a render has
        // to be requested explicitly.
        StateHasChanged();
    }

    /// <summary>Toggles the structured project command action rail behind the task header trigger.</summary>
    public void ToggleProjectCommandsFromHost()
    {
        var scope = _scope;
        if (scope is null) return;
        ToggleProjectCommands(scope);
        StateHasChanged();
    }

    /// <summary>Opens project command actions from an explicit task action.</summary>
    public void OpenProjectCommandsFromHost()
    {
        var scope = _scope;
        if (scope is null) return;
        // Opens only; an already open project rail stays open instead of toggling closed.
        if (!_projectOpen) ToggleProjectCommands(scope);
        StateHasChanged();
    }

    /// <summary>Toggles the shell-backed terminal behind the task header trigger.</summary>
    public void ToggleTerminalFromHost()
    {
        var scope = _scope;
        if (scope is null) return;
        ToggleTerminal(scope);
        StateHasChanged();
    }

    private void NotifyStateChanged()
    {
        // The returned task is discarded; the host is notified without waiting for it.
        if (StateChanged.HasDelegate) StateChanged.InvokeAsync();
    }

    private void CollapsePanes(CommandScope scope)
    {
        // A collapse click rendered for an older scope leaves the current panes alone.
        if (!CanUse(scope)) return;
        _open = _projectOpen = _terminalOpen = false;
        // Clearing the selection also drops the output and search text of the run that was shown.
        SetSelected(scope, null);
        NotifyStateChanged();
    }

    /// <summary>
    /// Keeps the existing scope only when the control reference, task id and generation all match;
    /// any difference rebuilds everything.
    /// </summary>
    protected override void OnParametersSet()
    {
        var scope = _scope;
        if (scope is not null && ReferenceEquals(scope.Control, Control) &&
            scope.TaskId == SessionId && scope.Generation == AttachmentGeneration)
        {
            // Detached drafts receive low-frequency status polling. Re-check a folder
            // only when the task checkout identity changes, not at polling cadence.
            if (_checkoutRevision != CheckoutRevision && _open) CheckBinding(scope);
            // Records the revision even when the composer is closed, so opening it later does not
            // trigger an extra check.
            _checkoutRevision = CheckoutRevision;
            return;
        }
        // The old scope is unsubscribed and cancelled before any state is reset, so its pending
        // refreshes stop rather than write into the new task.
        ReleaseScope();
        _open = _terminalOpen = _checkingBinding = _starting = _changingRun = _outputUnavailable = false;
        _projectOpen = _projectVisited = false;
        _command = _search = "";
        _error = _bindingMessage = null;
        _binding = null;
        _output = null;
        _runs = [];
        _checkoutRevision = CheckoutRevision;
        var control = Control;
        // A control that belongs to another task leaves the strip without a scope, and it renders
        // nothing.
        if (control is null || control.TaskId != SessionId) return;
        var attached = new CommandScope(control, AttachmentGeneration);
        // Output changes are ignored unless they come from the shell that is selected at that
        // moment; other kinds of change always queue a refresh.
        attached.OnChanged = change =>
        {
            // Only the task-owned control can produce these notifications. UI
            // callbacks hop to the Blazor synchronization context outside this scope.
            if (change.Owner == attached.TaskId &&
                (change.Kind != BackgroundShellChangeKind.Output || change.ShellId == attached.SelectedId))
                QueueRefresh(attached);
        };
        // Assigned before subscribing, so a refresh caused by an immediate event already passes
        // CanUse.
        _scope = attached;
        // Hides the empty-list hint until the first refresh replaces the empty list.
        _loadingRuns = true;
        control.Changed += attached.OnChanged;
        // Loads the initial run list without waiting for a change event.
        QueueRefresh(attached);
    }

    // Long-running callbacks can outlive a task switch. A stale scope must never
    // render into, steal focus from, or start a command for the current detached task.
    private bool CanUse(CommandScope scope) => ReferenceEquals(_scope, scope) &&
        scope.TaskId == SessionId && scope.Generation == AttachmentGeneration &&
        ReferenceEquals(scope.Control, Control) && IsCurrent?.Invoke() != false;

    /// <summary>
    /// Opening the composer selects the first listed run, if any, and starts a folder check;
    /// closing clears the selection.
    /// </summary>
    private void TogglePanel(CommandScope scope)
    {
        if (!CanUse(scope)) return;
        _terminalOpen = false; _projectOpen = false;
        _open = !_open;
        SetSelected(scope, _open ? _runs.FirstOrDefault()?.Id : null);
        if (_open) CheckBinding(scope);
        NotifyStateChanged();
    }

    /// <summary>
    /// Ignores ids that are no longer in the current list, for example a chip clicked just after
    /// its run was removed.
    /// </summary>
    private void SelectRun(CommandScope scope, string id)
    {
        if (!CanUse(scope) || !_runs.Any(run => run.Id == id)) return;
        _terminalOpen = false;
        _projectOpen = false;
        var wasOpen = _open;
        _open = true;
        SetSelected(scope, id);
        // A folder check runs only when this click opens the composer; switching between runs
        // keeps the current binding.
        if (!wasOpen) CheckBinding(scope);
        // Loads output for the newly selected run instead of waiting for the next change event.
        QueueRefresh(scope);
        NotifyStateChanged();
    }

    /// <summary>
    /// Both the Terminal button and the terminal panel require this check, so neither appears where
    /// a pseudo console cannot run.
    /// </summary>
    private static bool TerminalAvailable(CommandScope scope) =>
        scope.Control is ITaskTerminalControl && WindowsPseudoConsole.IsSupported;

    private void ToggleTerminal(CommandScope scope)
    {
        if (!CanUse(scope) || !TerminalAvailable(scope)) return;
        _terminalOpen = !_terminalOpen;
        _open = false; _projectOpen = false;
        // The terminal has no run selection, so the selected output is cleared.
        SetSelected(scope, null);
        NotifyStateChanged();
    }

    private void ToggleProjectCommands(CommandScope scope)
    {
        // Keep the component mounted after the first visit. Its root snapshot survives
        // drafting; its explicit Read action and task checkout key decide freshness.
        if (!CanUse(scope)) return;
        // Marks the panel for mounting; from here on only its Active flag changes.
        _projectVisited = true;
        _projectOpen = !_projectOpen;
        _terminalOpen = _open = false;
        SetSelected(scope, null);
        NotifyStateChanged();
    }

    /// <summary>
    /// checkoutRevision is captured at render. A pane rendered at revision 3 rejects its callbacks
    /// once the host passes 4, or once the pane is closed.
    /// </summary>
    private bool ProjectPaneIsCurrent(
        CommandScope scope, int checkoutRevision) =>
        _projectOpen && checkoutRevision == CheckoutRevision && CanUse(scope);

    private void ShowProjectRun(
        CommandScope scope, int checkoutRevision, BackgroundShellInfo run)
    {
        // A run promotion is meaningful only while the same task checkout, scope,
        // and project pane are still current; stale rendered/detached results cannot steal focus.
        if (!ProjectPaneIsCurrent(scope, checkoutRevision) ||
            run.Owner != scope.TaskId) return;
        // Moves from the project rail to the composer, which shows the promoted run.
        _projectOpen = false;
        _open = true;
        SetSelected(scope, run.Id);
        // An in-flight list that may not yet contain the new run is made stale, so it cannot
        // replace the selection with the first row.
        _listRevision++;
        // Also queues the refresh that loads the run list and the run's output.
        CheckBinding(scope);
    }

    /// <summary>
    /// Does nothing when the id is unchanged; otherwise resets search and output so text from the
    /// previous run is never shown under the new one.
    /// </summary>
    private void SetSelected(CommandScope scope, string? id)
    {
        if (scope.SelectedId == id) return;
        scope.SelectedId = id;
        _outputRevision++;
        _search = "";
        _output = null;
        _outputUnavailable = false;
    }

    private void EditCommand(
        CommandScope scope, ChangeEventArgs args)
    {
        // A delayed browser input event can outlive the command pane's owning scope;
        // never update composer state, revisions, metrics, or rendering from it.
        if (!_open || !CanUse(scope)) return;
        // Invalidates any Run button rendered with the earlier text.
        _draftRevision++;
        // A null input value becomes an empty draft.
        _command = args.Value?.ToString() ?? "";
    }

    private void SearchOutput(CommandScope scope, string id, ChangeEventArgs args)
    {
        // Search belongs to one panel identity; ignore delayed row events after closure.
        if (!CanUse(scope) || id != scope.SelectedId) return;
        // A new query invalidates output read with the old one; the viewer shows "Searching
        // output…" until the refresh lands.
        _outputRevision++;
        _search = args.Value?.ToString() ?? "";
        _output = null;
        _outputUnavailable = false;
        QueueRefresh(scope);
    }

    /// <summary>
    /// Clears the binding, which disables Run until the read completes, and bumps the revision so
    /// an older read result is ignored.
    /// </summary>
    private void CheckBinding(CommandScope scope)
    {
        if (!CanUse(scope)) return;
        _bindingRevision++;
        _binding = null;
        _checkingBinding = true;
        // Replaced in RefreshAsync by the failure text, or by null when the read succeeds.
        _bindingMessage = "Checking the task’s working folder…";
        QueueRefresh(scope);
    }

    /// <summary>
    /// All arguments are captured at render time and checked against current state before the
    /// control is called.
    /// </summary>
    private async Task StartAsync(
        CommandScope scope, TaskCommandBinding binding, string command,
        int draftRevision, int bindingRevision)
    {
        if (!CanUse(scope) || !_open || _starting || draftRevision != _draftRevision ||
            bindingRevision != _bindingRevision || binding is null || binding != _binding ||
            // Start owns the kernel-accepted command exactly. The returned run
            // identifies receipt only, so sanitization must not be echoed back.
            string.IsNullOrWhiteSpace(command)) return;
        // Bumping the draft revision blocks a second click on the same rendered button. Example:
        // start at draft 5 sets 6; typing during the start moves it to 7, so on completion 6 ≠ 7
        // and the new draft text is kept.
        var editSinceStart = ++_draftRevision;
        _starting = true;
        _error = null;
        try
        {
            // Runs off the renderer's context and passes the scope token, which is cancelled when
            // the scope is released.
            var run = await Task.Run(
                () => scope.Control.StartAsync(binding, command, scope.Token));
            // The scope may have been replaced while awaiting; a stale one touches no state.
            if (!CanUse(scope)) return;
            // The list in flight predates this run, so it must not replace the rows.
            _listRevision++;
            if (editSinceStart == _draftRevision) _command = "";
            // Keep the new command visible as the current run instead of pretending
            // that a neighbouring historical run is the one just started.
            if (_open) SetSelected(scope, run.Id);
        }
        catch (Exception exception)
        {
            if (!CanUse(scope)) return;
            // Only InvalidOperationException and ArgumentException messages are shown; any other
            // failure gets the fallback text.
            _error = KnownError(exception, "The start could not be confirmed. Check the runs before trying again.");
            // Re-reads the binding, because a start failure may come from a folder that is no
            // longer valid.
            if (_open) CheckBinding(scope);
        }
        finally
        {
            // Uses the reference check rather than CanUse, so a hidden but still attached scope
            // clears its starting flag; a replaced scope was already reset by OnParametersSet.
            if (ReferenceEquals(_scope, scope))
            {
                _starting = false;
                QueueRefresh(scope);
            }
        }
    }

    /// <summary>
    /// remove true removes the run, false stops it. The run passed is the one rendered, so its
    /// status can be compared with the current list.
    /// </summary>
    private async Task ChangeRunAsync(
        CommandScope scope, BackgroundShellInfo run, bool remove)
    {
        // Rejects the click if the run is no longer selected, another change is running, the row's
        // status has moved since render, or cleanup is pending.
        if (!CanUse(scope) || scope.SelectedId != run.Id || _changingRun ||
            !_runs.Any(current => current.Id == run.Id && current.Status == run.Status) ||
            run.Status == BackgroundShellStatus.CleanupPending) return;
        _changingRun = true;
        _error = null;
        try
        {
            // Stop and Remove are synchronous control calls, so they run on the thread pool.
            if (remove) await Task.Run(() => scope.Control.Remove(run.Id));
            else await Task.Run(() => scope.Control.Stop(run.Id));
        }
        catch (Exception exception)
        {
            // Failures of a stale scope are dropped rather than shown on the current task.
            if (CanUse(scope))
            {
                _error = KnownError(exception, "The run could not be updated. Check its status and try again.");
            }
        }
        finally
        {
            // Whether the call succeeded or failed, a list that predates it is discarded and a
            // fresh one is queued.
            if (ReferenceEquals(_scope, scope))
            {
                _listRevision++;
                _changingRun = false;
                QueueRefresh(scope);
            }
        }
    }

    // Shell output can be bursty. Change notifications only mark the scope dirty;
    // they are coalesced behind one delayed refresh, and a change that arrives while
    // a refresh is pending schedules one more.
    private void QueueRefresh(CommandScope scope)
    {
        // After ReleaseScope cancels the token, no further refresh is scheduled.
        if (scope.Token.IsCancellationRequested) return;
        // Marks work outstanding even when a refresh is already pending, so the pending one
        // re-queues itself afterwards.
        Interlocked.Exchange(ref scope.Dirty, 1);
        // Only the caller that flips Pending from 0 to 1 starts a delay; ten events within 200 ms
        // produce one refresh.
        if (Interlocked.Exchange(ref scope.Pending, 1) == 1) return;
        // Fire and forget; cancellation and disposal are handled inside.
        _ = RefreshAfterDelayAsync(scope);
    }

    /// <summary>
    /// Waits the refresh interval, clears Dirty just before the refresh so changes during it mark
    /// the scope again, and re-queues if they did.
    /// </summary>
    private async Task RefreshAfterDelayAsync(CommandScope scope)
    {
        try
        {
            // The continuation runs on the thread pool; InvokeAsync moves RefreshAsync back onto
            // the renderer's context.
            await Task.Delay(RefreshInterval, scope.Token).ConfigureAwait(false);
            Interlocked.Exchange(ref scope.Dirty, 0);
            await InvokeAsync(() => RefreshAsync(scope)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (scope.Token.IsCancellationRequested)
        {
            // Disposal owns this scope; a cancelled pending refresh has nothing left to report.
        }
        catch (ObjectDisposedException) when (scope.Token.IsCancellationRequested)
        {
            // InvokeAsync can race with disposal after cancellation. Do not observe a second exception.
        }
        finally
        {
            // Pending is cleared before Dirty is read: a change arriving in between either starts
            // its own delay or is picked up here, and never both.
            Interlocked.Exchange(ref scope.Pending, 0);
            if (Volatile.Read(in scope.Dirty) == 1) QueueRefresh(scope);
        }
    }

    /// <summary>
    /// Captures selection, search, binding need and revisions on the renderer's context, reads off
    /// the UI thread, then applies only the parts whose captured values still match.
    /// </summary>
    private async Task RefreshAsync(CommandScope scope)
    {
        if (!CanUse(scope)) return;
        var selected = scope.SelectedId;
        var search = _search;
        var outputRevision = _outputRevision;
        // The binding is read only while the composer is open and a check is outstanding.
        var checkBinding = _open && _checkingBinding;
        var bindingRevision = _bindingRevision;
        var listRevision = _listRevision;

        // The task-scoped control locks independent file edits with a filesystem
        // CAS. These bounded reads can wait behind another application instance,
        // so keep Razor menus and terminal input on their synchronization context.
        var snapshot = await Task.Run<(
            IReadOnlyList<BackgroundShellInfo>? Runs,
            TaskCommandOutput? Output,
            TaskCommandBinding? Binding,
            bool OutputUnavailable,
            string? BindingFailure)>(async () =>
            {
                IReadOnlyList<BackgroundShellInfo>? runs = null;
                TaskCommandOutput? output = null;
                TaskCommandBinding? binding = null;
                var outputUnavailable = false;
                string? bindingFailure = null;
                try
                {
                    // Output is read only for a selection still in the fresh list, so a removed
                    // run's output is not requested.
                    runs = scope.Control.List();
                    if (selected is not null && runs.Any(run => run.Id == selected))
                        output = await scope.Control.ReadOutputAsync(selected, search, scope.Token)
                            .ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failure in List or in the output read marks output unavailable; runs stays
                    // null so the shown rows are kept.
                    outputUnavailable = true;
                }
                // The binding read has its own try block, so a list failure does not prevent it;
                // it is skipped once the scope is cancelled.
                if (checkBinding && !scope.Token.IsCancellationRequested)
                {
                    try { binding = await scope.Control.ReadBindingAsync(scope.Token).ConfigureAwait(false); }
                    catch (Exception exception)
                    {
                        bindingFailure = KnownError(exception,
                            "The working folder could not be verified.");
                    }
                }
                return (runs, output, binding, outputUnavailable, bindingFailure);
            }).ConfigureAwait(true);

        // The scope may have been replaced or hidden while reading.
        if (!CanUse(scope)) return;
        // Applied only if no newer check started and the composer is still open.
        if (checkBinding && bindingRevision == _bindingRevision && _open)
        {
            _checkingBinding = false;
            _binding = snapshot.Binding;
            // A null failure clears the "Checking…" message.
            _bindingMessage = snapshot.BindingFailure;
        }
        // List and keyed row reads may finish in either order. Only the newest list may
        // remove rows; clear the empty-list hint before a fresh snapshot briefly lags.
        if (listRevision == _listRevision)
        {
            // Recorded so the host is notified only when the number of rows changes.
            var previousRunCount = _runs.Count;
            _loadingRuns = false;
            // A failed list keeps the previous rows instead of emptying the strip.
            if (snapshot.Runs is not null) _runs = snapshot.Runs;
            if (_open && (scope.SelectedId is null || !_runs.Any(run => run.Id == scope.SelectedId)))
            {
                // Falls back to the first row, or to no selection when the list is empty.
                SetSelected(scope, _runs.FirstOrDefault()?.Id);
                // A new first row is a browser/control round-trip. Resolve its output
                // independently instead of leaving its pane stuck behind this snapshot,
                // then keep scheduled polling until that independent read lands.
                if (scope.SelectedId is not null) QueueRefresh(scope);
            }
            // If the selection or search changed, including the fallback just above, the
            // snapshot's output belongs to something else and is discarded.
            if (scope.SelectedId == selected && outputRevision == _outputRevision)
            {
                _output = snapshot.Output;
                _outputUnavailable = snapshot.OutputUnavailable;
            }
            if (_runs.Count != previousRunCount) NotifyStateChanged();
        }
        // Renders even when the list was stale, so binding results still show.
        StateHasChanged();
    }

    /// <summary>
    /// Precedence: unavailable, then still loading or searching, then empty output or no matches,
    /// then the text itself.
    /// </summary>
    private string OutputText =>
        _outputUnavailable ? "Command output is temporarily unavailable." :
        _output is null
            ? _search.Length > 0 ? "Searching output…" : "Loading output…"
            : string.IsNullOrEmpty(_output.Output)
                ? _search.Length > 0 ? "No matching output." : "No output yet."
                : _output.Output!;

    /// <summary>
    /// ObjectDisposedException derives from InvalidOperationException, so it is excluded explicitly
    /// and gets the fallback.
    /// </summary>
    private static string KnownError(Exception exception, string fallback) =>
        exception is (InvalidOperationException and not ObjectDisposedException) or ArgumentException
            ? exception.Message : fallback;

    /// <summary>
    /// User-requested and project runs are labelled User; every other kind is labelled Agent.
    /// </summary>
    private static string OwnerLabel(BackgroundShellInfo run) => run.Kind switch
    {
        BackgroundShellKind.UserRequested or BackgroundShellKind.Project => "User",
        _ => "Agent"
    };

    /// <summary>
    /// An exited run with a code shows, for example, "Exit code 1"; any status not listed reads
    /// "Stopped".
    /// </summary>
    private static string StateLabel(BackgroundShellInfo run) => run.Status switch
    {
        BackgroundShellStatus.Running => "Running",
        BackgroundShellStatus.Exited when run.ExitCode is { } code => $"Exit code {code}",
        BackgroundShellStatus.Exited => "Exited",
        BackgroundShellStatus.CleanupPending => "Cleanup pending",
        _ => "Stopped"
    };

    /// <summary>
    /// Sets the delay that coalesces change notifications; a burst produces at most about five
    /// refreshes per second.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(200);

    public void Dispose() => ReleaseScope();

    /// <summary>
    /// Safe to call repeatedly; the second call finds no scope.
    /// </summary>
    private void ReleaseScope()
    {
        // Drain before disposing: the control synchronously delivers its final
        // revision, which may re-enter a pending UI refresh during teardown.
        var scope = _scope;
        if (scope is null) return;
        // Cleared first so CanUse already fails for any callback raised during teardown.
        _scope = null;
        // Unsubscribes with the same delegate instance that was added.
        scope.Control.Changed -= scope.OnChanged;
        // Cancels pending delays and in-flight reads and stops QueueRefresh from scheduling more.
        scope.Lifetime.Cancel();
        scope.Lifetime.Dispose();
    }

    /// <summary>
    /// Builds the markup by hand; each element keeps a fixed sequence number so the diff can match
    /// it across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var scope = _scope;
        // With no scope, or a hidden-when-closed strip that has nothing to show, nothing renders.
        if (scope is null || (HideEntryWhenClosed && !HasVisibleContent)) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sess-command");
        builder.AddAttribute(2, "aria-label", "Task commands");
        // Keys typed in the strip do not reach the host's keyboard handlers.
        builder.AddEventStopPropagationAttribute(3, "onkeydown", true);
        // Captured so the project panel's callbacks can later tell whether the checkout changed
        // since this render.
        var projectCheckout = CheckoutRevision;

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sess-shells");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "sess-btn " + (_open ? "sess-btn--active" : ""));
        builder.AddAttribute(9, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(10, "aria-controls", scope.PanelId);
        // Each handler closes over this render's scope; clicks after a task switch fail CanUse.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePanel(scope)));
        builder.AddContent(12, "Run command");
        builder.CloseElement();

        // The project button appears only for controls that support project commands.
        if (scope.Control is ITaskProjectCommandControl)
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "sess-btn " + (_projectOpen ? "sess-btn--active" : ""));
            builder.AddAttribute(16, "aria-expanded", _projectOpen ? "true" : "false");
            builder.AddAttribute(17, "aria-controls", scope.ProjectPanelId);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleProjectCommands(scope)));
            builder.AddContent(19, "Build / Run / Test");
            builder.CloseElement();
        }

        if (TerminalAvailable(scope))
        {
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "sess-btn " + (_terminalOpen ? "sess-btn--active" : ""));
            builder.AddAttribute(23, "aria-expanded", _terminalOpen ? "true" : "false");
            builder.AddAttribute(24, "aria-controls", scope.TerminalPanelId);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleTerminal(scope)));
            builder.AddContent(26, "Terminal");
            builder.CloseElement();
        }

        // Chips are listed whether or not the composer is open; a click opens it on that run.
        if (_runs.Count > 0)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "sess-command__runs");
            builder.AddAttribute(29, "role", "group");
            builder.AddAttribute(30, "aria-label", "Command runs");
            foreach (var run in _runs)
            {
                // A chip is marked open only while the composer shows its run.
                var isOpen = _open && run.Id == scope.SelectedId;
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "type", "button");
                builder.AddAttribute(33, "class", "sess-chip sess-shell-chip " + (isOpen ? "sess-shell-chip--open" : ""));
                builder.AddAttribute(34, "title", run.Command);
                builder.AddAttribute(35, "data-command-run", run.Id);
                builder.AddAttribute(36, "aria-pressed", isOpen ? "true" : "false");
                builder.AddAttribute(37, "aria-controls", scope.PanelId);
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRun(scope, run.Id)));
                // Keyed by run id, so reordered or removed runs keep their own button elements.
                builder.SetKey(run.Id);
                builder.OpenElement(39, "span");
                builder.AddContent(40, OwnerLabel(run));
                builder.CloseElement();
                builder.AddMarkupContent(41, "\n");
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "sess-shell-chip__name");
                builder.AddContent(44, run.Name);
                builder.CloseElement();
                builder.AddMarkupContent(45, "\n");
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "sess-shell-chip__state");
                builder.AddContent(48, StateLabel(run));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The collapse button exists only in hide-when-closed mode while some pane is open.
        if (HideEntryWhenClosed && (_open || _projectOpen || _terminalOpen))
        {
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "sess-btn sess-shells__close");
            builder.AddAttribute(52, "title", "Collapse task commands");
            builder.AddAttribute(53, "aria-label", "Collapse task commands");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CollapsePanes(scope)));
            builder.AddMarkupContent(55, "×");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Stays mounted after the first visit and is hidden through Active; the key makes a new
        // scope or checkout mount a fresh panel.
        if (_projectVisited && scope.Control is ITaskProjectCommandControl projects)
        {
            builder.OpenComponent<TaskProjectCommandsPanel>(56);
            builder.AddComponentParameter(57, "PanelId", scope.ProjectPanelId);
            builder.AddComponentParameter(58, "Control", scope.Control);
            builder.AddComponentParameter(59, "Projects", projects);
            builder.AddComponentParameter(60, "Active", _projectOpen);
            // The panel asks this before acting, so its results are ignored after the pane closes
            // or the checkout moves.
            builder.AddComponentParameter(61, "IsCurrent", () => ProjectPaneIsCurrent(scope, projectCheckout));
            builder.AddComponentParameter(62, "OnRun", EventCallback.Factory.Create<BackgroundShellInfo>(
                this, run => ShowProjectRun(scope, projectCheckout, run)));
            builder.SetKey((scope, projectCheckout));
            builder.CloseComponent();
        }

        // Unlike the project panel, the terminal is mounted only while open, so closing it removes
        // the component.
        if (_terminalOpen && TerminalAvailable(scope))
        {
            builder.OpenComponent<TaskTerminalPanel>(63);
            builder.AddComponentParameter(64, "PanelId", scope.TerminalPanelId);
            builder.AddComponentParameter(65, "Control", scope.Control);
            builder.AddComponentParameter(66, "AttachmentGeneration", scope.Generation);
            builder.AddComponentParameter(67, "CheckoutRevision", CheckoutRevision);
            builder.AddComponentParameter(68, "IsCurrent", () => _terminalOpen && CanUse(scope));
            // Keyed by scope, so a new attachment mounts a new terminal panel.
            builder.SetKey(scope);
            builder.CloseComponent();
        }

        // Always rendered with the panel id, so the aria-controls targets exist even while it is
        // hidden.
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "id", scope.PanelId);
        builder.AddAttribute(71, "hidden", !_open);
        if (_open)
        {
            // Snapshot of this render's values; the Run click passes them to StartAsync, which
            // rejects them if anything has moved.
            var binding = _binding;
            var command = _command;
            var draftRevision = _draftRevision;
            var bindingRevision = _bindingRevision;

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "sess-shell-panel");

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "sess-command__entry");
            if (binding is not null)
            {
                builder.OpenElement(76, "p");
                builder.AddAttribute(77, "class", "sess-command__folder");
                builder.AddContent(78, "Working folder ");
                builder.OpenElement(79, "code");
                builder.AddContent(80, binding.WorkingDirectory);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_bindingMessage is not null)
            {
                builder.OpenElement(81, "p");
                builder.AddAttribute(82, "class", "sess-muted");
                builder.AddAttribute(83, "role", "status");
                builder.AddContent(84, _bindingMessage);
                builder.CloseElement();
                // The Check folder retry appears only after a check has finished without a
                // binding.
                if (!_checkingBinding && binding is null)
                {
                    builder.OpenElement(85, "button");
                    builder.AddAttribute(86, "type", "button");
                    builder.AddAttribute(87, "class", "sess-btn");
                    builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckBinding(scope)));
                    builder.AddContent(89, "Check folder");
                    builder.CloseElement();
                }
            }

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "sess-command__fields");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "aria-label", "Command");
            builder.AddAttribute(94, "placeholder", "Enter a shell command");
            builder.AddAttribute(95, "type", "text");
            builder.AddAttribute(96, "class", "sc-input sc-input--mono");
            builder.AddAttribute(97, "value", command);
            builder.AddAttribute(98, "maxlength", "32768");
            builder.AddAttribute(99, "spellcheck", "false");
            builder.AddAttribute(100, "autocomplete", "off");
            builder.AddAttribute(101, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditCommand(scope, args)));
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n");
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "type", "button");
            builder.AddAttribute(105, "class", "sess-btn sess-btn--primary");
            // Mirrors StartAsync's own guards; a click that slips past a stale disabled state is
            // still rejected there.
            builder.AddAttribute(106, "disabled", binding is null || _starting || string.IsNullOrWhiteSpace(command));
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => StartAsync(scope, binding!, command, draftRevision, bindingRevision)));
            builder.AddContent(108, "Run");
            builder.CloseElement();
            builder.CloseElement();

            if (_starting)
                builder.AddMarkupContent(109, "<p role=\"status\">Starting command…</p>");
            if (_error is not null)
            {
                builder.OpenElement(110, "p");
                builder.AddAttribute(111, "class", "sess-error");
                builder.AddAttribute(112, "role", "alert");
                builder.AddContent(113, _error);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Null when nothing is selected or the selected run has left the list.
            var current = _runs.FirstOrDefault(run => run.Id == scope.SelectedId);
            if (current is not null)
            {
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "sess-shell-panel__head");
                builder.OpenElement(116, "strong");
                builder.AddAttribute(117, "class", "sess-shell-panel__name");
                builder.AddContent(118, OwnerLabel(current));
                builder.AddMarkupContent(119, " · ");
                builder.AddContent(120, current.Name);
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n");
                builder.OpenElement(122, "span");
                builder.AddAttribute(123, "role", "status");
                builder.AddContent(124, StateLabel(current));
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n");
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "sess-shell-panel__actions");
                // A running run offers Stop and a finished one Remove; a run pending cleanup
                // offers neither.
                if (current.IsRunning)
                {
                    builder.OpenElement(128, "button");
                    builder.AddAttribute(129, "type", "button");
                    builder.AddAttribute(130, "class", "sess-btn");
                    builder.AddAttribute(131, "disabled", _changingRun);
                    builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                        this, () => ChangeRunAsync(scope, current, false)));
                    builder.AddContent(133, "Stop");
                    builder.CloseElement();
                }
                else if (current.Status != BackgroundShellStatus.CleanupPending)
                {
                    builder.OpenElement(134, "button");
                    builder.AddAttribute(135, "type", "button");
                    builder.AddAttribute(136, "class", "sess-btn");
                    builder.AddAttribute(137, "disabled", _changingRun);
                    builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                        this, () => ChangeRunAsync(scope, current, true)));
                    builder.AddContent(139, "Remove");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(140, "\n");

                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "sess-command__details");
                if (current.ProjectCommandResult is { } result)
                {
                    builder.OpenElement(143, "p");
                    builder.AddAttribute(144, "role", "status");
                    builder.AddContent(145, result);
                    builder.CloseElement();
                }
                builder.OpenElement(146, "code");
                builder.AddAttribute(147, "title", current.WorkingDirectory);
                builder.AddContent(148, current.Command);
                builder.CloseElement();
                // The run's folder is shown only when it differs from the current binding, or when
                // no binding is known.
                if (binding is null || binding.WorkingDirectory != current.WorkingDirectory)
                {
                    builder.OpenElement(149, "p");
                    builder.AddAttribute(150, "class", "sess-command__folder");
                    builder.AddContent(151, "Run folder ");
                    builder.OpenElement(152, "code");
                    builder.AddContent(153, current.WorkingDirectory);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(154, "input");
                builder.AddAttribute(155, "aria-label", "Search output");
                builder.AddAttribute(156, "placeholder", "Search output");
                builder.AddAttribute(157, "type", "search");
                builder.AddAttribute(158, "class", "sc-input");
                builder.AddAttribute(159, "value", _search);
                builder.AddAttribute(160, "maxlength", "256");
                builder.AddAttribute(161, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(
                    this, args => SearchOutput(scope, current.Id, args)));
                builder.CloseElement();
                // Counts are shown only after output for the current query has arrived.
                if (_search.Length > 0 && _output is { } found)
                {
                    builder.OpenElement(162, "p");
                    builder.AddAttribute(163, "role", "status");
                    builder.AddContent(164, found.MatchCount == 1 ? "1 match" : $"{found.MatchCount} matches");
                    builder.AddContent(165, " in retained output.");
                    // A match count together with omitted characters means the view opens at the
                    // first match.
                    if (found.MatchCount > 0 && found.OmittedCharacters > 0)
                        builder.AddMarkupContent(166, "<span>Starts at the first match.</span>");
                    builder.CloseElement();
                }
                // Counts characters dropped by the output limit, as opposed to those outside the
                // current view.
                if (_output is { RetentionOmittedCharacters: > 0 } retained)
                {
                    builder.OpenElement(167, "p");
                    builder.AddAttribute(168, "class", "sess-muted");
                    builder.AddContent(169, retained.RetentionOmittedCharacters.ToString("N0"));
                    builder.AddContent(170, " characters discarded by the output limit.");
                    builder.CloseElement();
                }
                if (_output is { OmittedCharacters: > 0 } windowed)
                {
                    builder.OpenElement(171, "p");
                    builder.AddAttribute(172, "class", "sess-muted");
                    builder.AddContent(173, windowed.OmittedCharacters.ToString("N0"));
                    builder.AddContent(174, " retained characters outside this view.");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(175, "\n");

                builder.OpenElement(176, "pre");
                builder.AddAttribute(177, "class", "sess-shell-panel__output");
                builder.AddAttribute(178, "tabindex", "0");
                builder.AddAttribute(179, "aria-label", "Command output");
                // Keyed by output revision, so each selection or search gets a new pre element
                // instead of an updated one.
                builder.SetKey((scope, _outputRevision));
                builder.AddContent(180, OutputText);
                builder.CloseElement();
            }
            else if (_runs.Count == 0 && !_loadingRuns)
            {
                // The hint waits for the first list load, so it does not flash while runs are
                // loading.
                builder.AddMarkupContent(181,
                    "<p class=\"sess-command__empty sess-muted\">Run a command to see its output here.</p>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Per-attachment state shared by callbacks, refresh loops and render closures; replacing it
    /// makes every older capture stale.
    /// </summary>
    private sealed class CommandScope
    {
        public CommandScope(ITaskCommandControl control, int generation)
        {
            Control = control;
            // Copied once, so later comparisons use the task id the control had when attached.
            TaskId = control.TaskId;
            Generation = generation;
            Token = Lifetime.Token;
        }

        public ITaskCommandControl Control { get; }
        public string TaskId { get; }
        public int Generation { get; }
        /// <summary>
        /// Random per scope, so panel ids never collide across attachments or strip instances.
        /// </summary>
        public string PanelId { get; } = "task-commands-" + Guid.NewGuid().ToString("N");
        public string TerminalPanelId => PanelId + "-terminal";
        public string ProjectPanelId => PanelId + "-project";
        public CancellationTokenSource Lifetime { get; } = new();
        public CancellationToken Token { get; }
        public Action<BackgroundShellChange>? OnChanged { get; set; }
        /// <summary>
        /// Volatile because the control's Changed handler reads it off the renderer's thread.
        /// </summary>
        public volatile string? SelectedId;
        /// <summary>
        /// Set to 1 when a change is outstanding; read and written with Interlocked and Volatile.
        /// </summary>
        public int Dirty;
        /// <summary>
        /// 1 while a delayed refresh is scheduled or running; only the 0 to 1 transition starts a
        /// new one.
        /// </summary>
        public int Pending;
    }
}
