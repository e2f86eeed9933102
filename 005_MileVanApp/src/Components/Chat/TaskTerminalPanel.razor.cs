/*
 * Shows the background shells of one task in a Blazor panel. It lists the sessions and keeps one
 * of them open in a terminal display drawn by a JavaScript renderer. It also offers stop and close
 * actions, search in the scrollback and notices about input that may have been lost. A Scope ties
 * all work to one control and attachment generation: control change events and explicit checks
 * write to a one-slot channel, and MonitorAsync drains it by running RefreshAsync on the component
 * dispatcher to reload the working-folder binding and the session list. Selecting a session
 * creates a TerminalView, and the next render starts its renderer; PumpOutputAsync then streams
 * output pages into it, and the renderer calls WriteTerminal and ResizeTerminal for keystrokes and
 * size changes. Each asynchronous continuation rechecks CanUse so that work belonging to a
 * replaced scope or view is dropped, and revision counters discard results that raced with newer
 * changes.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.App.Components.Chat;

public class TaskTerminalPanel : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter, EditorRequired] public string PanelId { get; set; } = "";
    [Parameter, EditorRequired] public ITaskCommandControl? Control { get; set; }
    /// <summary>
    /// A change to this value, like a change of Control, makes OnParametersSet tear down the
    /// current scope and build a new one.
    /// </summary>
    [Parameter] public int AttachmentGeneration { get; set; }
    /// <summary>
    /// A change to this value alone keeps the scope but starts a fresh binding check.
    /// </summary>
    [Parameter] public int CheckoutRevision { get; set; }
    /// <summary>
    /// When this returns false, CanUse fails, so every pending refresh, output write and input call
    /// becomes a no-op until it returns true again; when it is null, the panel counts as current.
    /// </summary>
    [Parameter] public Func<bool>? IsCurrent { get; set; }

    private Scope? _scope;
    private TerminalView? _view;
    /// <summary>
    /// The last known sessions, each paired with the binding it was started under. The list is
    /// always replaced as a whole, by refreshes or by local start, stop and close results, and
    /// never mutated in place.
    /// </summary>
    private IReadOnlyList<(TaskCommandBinding Binding, BackgroundShellInfo Shell)> _sessions = [];
    private TaskCommandBinding? _binding;
    private DotNetObjectReference<TaskTerminalPanel>? _bridge;
    private ElementReference _screen;
    private string _search = "";
    /// <summary>
    /// _checkingBinding marks a pending binding read. _starting and _changing mark a start or a
    /// stop/close in flight; they block repeats, and _changing also refuses terminal input.
    /// </summary>
    private bool _checkingBinding, _starting, _changing;
    /// <summary>
    /// The longest one output page may wait for the renderer to acknowledge its write; the timer is
    /// linked to the view token, and a timeout ends in DisplayFailed.
    /// </summary>
    private static readonly TimeSpan RenderAcknowledgementTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The longest the renderer's dispose call may take; if it times out, the detach is reported as
    /// DeliveryUncertain.
    /// </summary>
    private static readonly TimeSpan DetachReceiptTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Receipts are stored per control instance, so a new Scope or a new panel for the same control
    /// sees receipts that earlier displays recorded; the weak table lets an entry go once its
    /// control is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ITaskCommandControl, TerminalInputReceipts> ReceiptsByOwner = new();
    private string? _searchStatus, _bindingStatus, _error;

    /// <summary>
    /// Looks up the open view's shell by id in _sessions. It is null when no view is open or the
    /// shell is no longer listed, because FirstOrDefault on the tuple list yields a default tuple
    /// whose Shell is null.
    /// </summary>
    private BackgroundShellInfo? SelectedSession
        => _sessions.FirstOrDefault(entry => entry.Shell.Id == _view?.Id).Shell;

    /// <summary>
    /// When the control and generation are unchanged, the scope is reused and only a new checkout
    /// revision triggers a recheck. Otherwise all state is reset and a new scope is built; a
    /// control that is not an ITaskTerminalControl leaves _scope null, and the panel renders
    /// nothing.
    /// </summary>
    protected override void OnParametersSet()
    {
        Scope? scope = _scope;
        if (scope is not null && ReferenceEquals(scope.Control, Control) && scope.Generation == AttachmentGeneration)
        {
            if (scope.LastCheckoutRevision != CheckoutRevision)
            {
                scope.LastCheckoutRevision = CheckoutRevision;
                CheckBinding(scope);
            }
            return;
        }

        ReleaseScope();
        _sessions = [];
        _starting = _changing = _checkingBinding = false;
        _error = _bindingStatus = null;
        _binding = null;
        if (Control is not ITaskTerminalControl terminal) return;
        var created = new Scope(Control, terminal, AttachmentGeneration, CheckoutRevision);
        _scope = created;
        // The handler is attached before the first check, and the first signal waits in the
        // channel until the monitor loop starts on the thread pool, so it is not lost.
        created.Control.Changed += created.OnChanged;
        CheckBinding(created);
        _ = Task.Run(() => MonitorAsync(created));
    }

    /// <summary>
    /// Guards every continuation against staleness: the scope must still be the current one, the
    /// parameters must still match it, its token must not be cancelled, and the host must report
    /// the panel as current.
    /// </summary>
    private bool CanUse(Scope scope) => _scope is not null && ReferenceEquals(_scope, scope)
        && ReferenceEquals(Control, scope.Control) && AttachmentGeneration == scope.Generation
        && !scope.Token.IsCancellationRequested && (IsCurrent?.Invoke() ?? true);

    /// <summary>
    /// A view is usable only while it is still the open view and its scope passes the scope check.
    /// </summary>
    private bool CanUse(TerminalView view) => _view is not null && ReferenceEquals(_view, view) && CanUse(view.Scope);

    /// <summary>
    /// Bumping CheckoutRevision invalidates any refresh already reading an older binding and any
    /// "New terminal" click rendered with the older revision. The signal then schedules a refresh
    /// that performs the read.
    /// </summary>
    private void CheckBinding(Scope scope)
    {
        if (!CanUse(scope)) return;
        _checkingBinding = true; _binding = null; _bindingStatus = null;
        scope.CheckoutRevision++;
        scope.Changes.Writer.TryWrite(true);
    }

    /// <summary>
    /// Each signal results in one awaited RefreshAsync on the dispatcher, so refreshes never
    /// overlap; signals that arrive during a refresh collapse into a single further pass.
    /// Cancellation and disposal errors are ignored only once the scope's own token is cancelled,
    /// as ReleaseScope does.
    /// </summary>
    private async Task MonitorAsync(Scope scope)
    {
        try
        {
            await foreach (bool _ in scope.Changes.Reader.ReadAllAsync(scope.Token).ConfigureAwait(false))
                await InvokeAsync(() => RefreshAsync(scope)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (scope.Token.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (scope.Token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Snapshots both revisions and the checking flag, does the binding read and the terminal
    /// listing on the thread pool, and then applies each result only if its revision is unchanged.
    /// For example, if CheckBinding runs during the read and moves CheckoutRevision from 1 to 2,
    /// the captured value 1 no longer matches, the binding result is dropped, _checkingBinding
    /// stays true, and the queued signal runs another pass.
    /// </summary>
    private async Task RefreshAsync(Scope scope)
    {
        if (!CanUse(scope)) return;
        int checkout = scope.CheckoutRevision, revision = scope.SessionsRevision;
        bool checkBinding = _checkingBinding;
        (TaskCommandBinding? binding, string? checkoutError, IReadOnlyList<(TaskCommandBinding Binding, BackgroundShellInfo Shell)>? sessions) =
            await Task.Run(async () =>
            {
                TaskCommandBinding? checkoutBinding = null;
                string? failure = null;
                if (checkBinding)
                {
                    try { checkoutBinding = await scope.Control.ReadBindingAsync(scope.Token).ConfigureAwait(false); }
                    catch (Exception ex) { failure = LaunchError(ex, "The task’s working folder could not be checked."); }
                }
                IReadOnlyList<(TaskCommandBinding Binding, BackgroundShellInfo Shell)>? shells;
                // A listing failure becomes null, so the previous _sessions are kept and an error
                // is shown instead.
                try { shells = scope.Terminal.ListTerminals(); }
                catch { shells = null; }
                return (checkoutBinding, failure, shells);
            });
        if (!CanUse(scope)) return;
        if (checkBinding && checkout == scope.CheckoutRevision)
        {
            _checkingBinding = false;
            _binding = binding;
            _bindingStatus = checkoutError;
        }
        // StartAsync and ChangeAsync bump SessionsRevision when they edit _sessions themselves, so
        // a listing taken before that edit is discarded rather than undoing it.
        if (revision == scope.SessionsRevision)
        {
            if (sessions is not null) _sessions = sessions;
            else _error = "Terminal sessions could not be checked.";
            TerminalView? openWhenListed = _view;
            // The open shell no longer appears in the listing, so its view is released without
            // keeping an input receipt.
            if (openWhenListed is not null && SelectedSession is null) ReleaseView(false);
            // The first listed session is opened automatically, except while a start is in flight,
            // since StartAsync selects its own new shell.
            if (_view is null && !_starting && _sessions.Count > 0)
                Select(scope, _sessions[0], focus: false);
            // If the still-open shell has stopped running, keyboard input in the renderer is
            // switched off.
            if (openWhenListed is not null && CanUse(openWhenListed)
                && !IsRunning(SelectedSession) && openWhenListed.InputEnabled)
                await SetInputAsync(openWhenListed, false, false);
        }
        if (CanUse(scope)) StateHasChanged();
    }

    /// <summary>
    /// Rejects stale or repeated clicks: the binding and revision captured at render must still
    /// match the current _binding and CheckoutRevision. A new shell starts at 80 columns by 24
    /// rows, and the renderer can resize it later.
    /// </summary>
    private async Task StartAsync(Scope scope, TaskCommandBinding? binding, int revision)
    {
        if (!CanUse(scope) || _starting || binding is null || binding != _binding
            || revision != scope.CheckoutRevision) return;
        _starting = true; _error = null;
        try
        {
            BackgroundShellInfo shell = await Task.Run(
                () => scope.Terminal.StartTerminalAsync(binding, 80, 24, scope.Token), scope.Token);
            if (!CanUse(scope)) return;
            // Marks any listing already in flight as stale so it cannot drop the new entry; the
            // new shell is put first, and any older entry with the same id is removed.
            scope.SessionsRevision++;
            var entry = (binding, shell);
            _sessions = [entry, .. _sessions.Where(item => item.Shell.Id != shell.Id)];
            Select(scope, entry, focus: true, fresh: true);
        }
        catch (Exception ex)
        {
            if (CanUse(scope))
            {
                _error = LaunchError(ex, "The start could not be confirmed. Check terminal sessions before trying again.");
                // The start outcome is unknown, so the binding is checked again. The finally block
                // clears _starting and signals a refresh, so the real session list replaces the
                // local guess.
                CheckBinding(scope);
            }
        }
        finally
        {
            if (CanUse(scope)) { _starting = false; scope.Changes.Writer.TryWrite(true); }
        }
    }

    /// <summary>
    /// Does nothing when the shell is already open or when the exact binding and id pair is not
    /// among the current sessions. Otherwise it releases the old view, clears search state and
    /// publishes the new view; the next render starts its renderer.
    /// </summary>
    private void Select(Scope scope,
                        (TaskCommandBinding Binding, BackgroundShellInfo Shell) entry, bool focus,
                        bool fresh = false)
    {
        if (!CanUse(scope) || _view?.Id == entry.Shell.Id || !_sessions.Any(item => item.Binding == entry.Binding
            && item.Shell.Id == entry.Shell.Id)) return;
        ReleaseView();
        _search = "";
        _searchStatus = null;
        _view = new TerminalView(scope, entry.Binding, entry.Shell.Id, focus, fresh);
        // A volatile write, because Scope.OnChanged reads this field from the thread that raises
        // control change events.
        Volatile.Write(ref scope.View, _view);
    }

    /// <summary>
    /// After a display failure, replaces the failed view with a new TerminalView for the same
    /// shell, which has a new key, token and renderer. The released view records the input receipt,
    /// and the new view reads it back before it draws.
    /// </summary>
    private void Reattach(TerminalView view)
    {
        if (!CanUse(view) || SelectedSession is not { } shell) return;
        var entry = (view.Binding, shell);
        ReleaseView();
        Select(view.Scope, entry, focus: true);
    }

    /// <summary>
    /// remove closes a shell that has exited or stopped; otherwise the action stops a running
    /// shell, and any other state returns early. Stop returns updated shell info, while close
    /// returns null and also drops the shell's stored receipts.
    /// </summary>
    private async Task ChangeAsync(TerminalView view, bool remove)
    {
        if (!CanUse(view) || _changing || SelectedSession is not { } shell) return;
        if (remove ? !CanClose(shell) : !IsRunning(shell)) return;
        Scope scope = view.Scope;
        // A failed display has already cancelled the view token, so the scope token is used
        // instead to let Stop or Close still run.
        CancellationToken cancellation = view.DisplayUnavailable ? scope.Token : view.Token;
        _changing = true; _error = null;
        try
        {
            BackgroundShellInfo? stopped = await Task.Run(async () =>
            {
                cancellation.ThrowIfCancellationRequested();
                if (!remove) return await scope.Terminal.StopTerminalAsync(view.Binding, view.Id, cancellation).ConfigureAwait(false);
                if (!scope.Terminal.RemoveTerminal(view.Binding, view.Id))
                    throw new InvalidOperationException("The terminal could not be closed. Check its status.");
                return null;
            }, cancellation);
            if (stopped is null) scope.Receipts.Remove(view.Id);
            if (!CanUse(scope)) return;
            scope.SessionsRevision++;
            // Applies the result locally: a closed shell is removed from the list, and a stopped
            // shell's info is replaced in place.
            _sessions = stopped is null
                ? _sessions.Where(entry => entry.Shell.Id != view.Id).ToArray()
                : _sessions.Select(entry => entry.Shell.Id == view.Id ? (entry.Binding, stopped) : entry).ToArray();
            if (CanUse(view) && stopped is null) ReleaseView(false);
            if (CanUse(view) && !IsRunning(stopped) && view.InputEnabled) await SetInputAsync(view, false, false);
        }
        catch (Exception)
        {
            if (CanUse(view)) _error = "The terminal could not be updated. Check its status and try again.";
        }
        finally
        {
            if (CanUse(scope)) { _changing = false; scope.Changes.Writer.TryWrite(true); }
        }
    }

    /// <summary>
    /// Starts each view's display exactly once, after the render that produced its screen element.
    /// It first waits for any receipt left by an earlier renderer of the same shell, then imports
    /// the module and creates a renderer bound to the screen element, the callback bridge, the view
    /// key and the OS build number.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        TerminalView? view = _view;
        if (view is null || view.Started || !CanUse(view)) return;
        view.Started = true;
        IJSObjectReference? renderer = null;
        try
        {
            await ReadInputReceiptAsync(view);
            if (!CanUse(view)) return;
            IJSObjectReference module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/task-terminal.js");
            try
            {
                if (!CanUse(view)) return;
                _bridge ??= DotNetObjectReference.Create(this);
                renderer = await module.InvokeAsync<IJSObjectReference>("create", _screen, _bridge, view.Key,
                    Environment.OSVersion.Version.Build).ConfigureAwait(true);
                if (!CanUse(view)) return;
                view.Renderer = renderer;
                // Ownership moves to the view here; clearing the local keeps the finally block
                // from disposing a renderer that is now in use.
                renderer = null;
                // Queues one signal so that, after the first page, the pump loop immediately reads
                // again from the returned position and catches output that arrived in between.
                view.Output.Writer.TryWrite(true);
                _ = Task.Run(() => PumpOutputAsync(view));
            }
            finally { await module.DisposeAsync(); }
        }
        catch (Exception)
        {
            if (CanUse(view)) DisplayFailed(view);
        }
        finally
        {
            if (renderer is not null) await DisposeRendererAsync(renderer);
        }
    }

    /// <summary>
    /// Reads the first page from the start of retained output and writes it as a replay, then marks
    /// the view ready and enables input only when the shell is running. After that, each Output
    /// signal fetches the pages after the last returned position. A page whose replay was truncated
    /// pauses readiness and input, resets the display with that page, and marks the view ready
    /// again.
    /// </summary>
    private async Task PumpOutputAsync(TerminalView view)
    {
        try
        {
            bool focus = view.Focus;
            Func<Task> ready = async () =>
            {
                if (!CanUse(view)) return;
                view.Ready = true;
                await SetInputAsync(view, IsRunning(SelectedSession), focus);
                StateHasChanged();
            };
            TaskTerminalOutput first = await view.Scope.Terminal.ReadTerminalOutputAsync(
                view.Binding, view.Id, cancellationToken: view.Token).ConfigureAwait(false);
            long next = first.Next;
            // When a write is not acknowledged, the display has already been marked failed, so the
            // pump stops.
            if (!await WritePageAsync(view, first.Bytes, true, first.ReplayTruncated).ConfigureAwait(false)) return;
            await InvokeAsync(ready).ConfigureAwait(false);
            await foreach (bool _ in view.Output.Reader.ReadAllAsync(view.Token).ConfigureAwait(false))
            {
                TaskTerminalOutput page = await view.Scope.Terminal.ReadTerminalOutputAsync(view.Binding, view.Id,
                    after: next, cancellationToken: view.Token).ConfigureAwait(false);
                next = page.Next;
                if (page.ReplayTruncated)
                    await InvokeAsync(async () =>
                    {
                        if (!CanUse(view)) return;
                        view.Ready = false;
                        StateHasChanged();
                        await SetInputAsync(view, false, false);
                    }).ConfigureAwait(false);
                if (!await WritePageAsync(view, page.Bytes, page.ReplayTruncated, page.ReplayTruncated).ConfigureAwait(false)) return;
                if (page.ReplayTruncated) await InvokeAsync(ready).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (view.Token.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (view.Token.IsCancellationRequested) { }
        catch (Exception) when (CanUse(view))
        {
            await InvokeAsync(() =>
            {
                if (CanUse(view)) DisplayFailed(view);
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the renderer write on the dispatcher and returns true only when the renderer
    /// acknowledges it. A missing renderer, a false result, a timeout or an error returns false,
    /// and the last three also mark the display as failed. A reset records once that older output
    /// was trimmed.
    /// </summary>
    private async Task<bool> WritePageAsync(TerminalView view, byte[] bytes, bool replay, bool reset)
    {
        bool acknowledged = false;
        await InvokeAsync(async () =>
        {
            if (!CanUse(view) || view.Renderer is not { } renderer) return;
            if (reset && !view.HistoryTrimmed) { view.HistoryTrimmed = true; StateHasChanged(); }
            try
            {
                using var acknowledgement = CancellationTokenSource.CreateLinkedTokenSource(view.Token);
                acknowledgement.CancelAfter(RenderAcknowledgementTimeout);
                acknowledged = await renderer.InvokeAsync<bool>("write", acknowledgement.Token, view.Key, bytes, replay, reset);
                if (!acknowledged && CanUse(view)) DisplayFailed(view);
            }
            catch (Exception) { if (CanUse(view)) DisplayFailed(view); }
        }).ConfigureAwait(false);
        return acknowledged;
    }

    private async Task SetInputAsync(TerminalView view, bool allow, bool focus)
    {
        if (!CanUse(view) || view.Renderer is not { } renderer) return;
        try
        {
            // The flag is set before the JavaScript call so that AdmitInputAsync already follows
            // the new setting while the call is pending.
            view.InputEnabled = allow;
            if (!await renderer.InvokeAsync<bool>("setInput", view.Token, view.Key, allow, focus) && CanUse(view)) DisplayFailed(view);
        }
        catch (Exception) { if (CanUse(view)) DisplayFailed(view); }
    }

    /// <summary>
    /// Called from the renderer with keystroke bytes. Only 1 to 16384 bytes are forwarded; null,
    /// empty or larger payloads return false without reaching the shell.
    /// </summary>
    [JSInvokable]
    public Task<bool> WriteTerminal(string key, byte[]? data)
        => data is { Length: > 0 and <= 16 * 1024 }
            ? AdmitInputAsync(key, view => view.Scope.Terminal.WriteTerminalAsync(view.Binding, view.Id, data, view.Token))
            : Task.FromResult(false);

    /// <summary>
    /// Called from the renderer on resize. Sizes outside 2 to 500 columns or 2 to 300 rows return
    /// false; for example, 80 by 24 is accepted and 1 by 24 is refused.
    /// </summary>
    [JSInvokable]
    public Task<bool> ResizeTerminal(string key, int cols, int rows)
        => cols is < 2 or > 500 || rows is < 2 or > 300
            ? Task.FromResult(false)
            : AdmitInputAsync(key, view => view.Scope.Terminal.ResizeTerminalAsync(view.Binding, view.Id, cols, rows, view.Token));

    /// <summary>
    /// Admits input only for the current view's key, with input enabled, no stop or close in flight
    /// and a running shell, so calls from an older renderer are refused. InputPending allows one
    /// operation per view: a second call made while the first runs gets false at once.
    /// </summary>
    private async Task<bool> AdmitInputAsync(string key, Func<TerminalView, Task> action)
    {
        if (_view is not { } view || !view.InputEnabled || view.Key != key || !CanUse(view) || _changing
            || !IsRunning(SelectedSession)
            || Interlocked.Exchange(ref view.InputPending, 1) != 0) return false;
        Task work = Task.Run(() => action(view), view.Token);
        // Waiting with the view token lets teardown return false without waiting for the shell;
        // the retired work is still awaited in the background so that its errors are observed.
        // After success, the result is false if the view was replaced in the meantime.
        try { await work.WaitAsync(view.Token); return CanUse(view); }
        catch (OperationCanceledException) when (view.Token.IsCancellationRequested)
        {
            _ = ObserveRetiredInputAsync(work);
            return false;
        }
        catch (Exception) { return false; }
        finally { Interlocked.Exchange(ref view.InputPending, 0); }
    }

    private static async Task ObserveRetiredInputAsync(Task work)
    {
        try { await work.ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// Waits for the receipt stored for this shell, if any, and remembers which task it came from
    /// so that a later dismiss acts on that exact receipt. The panel re-renders only when there is
    /// something to report.
    /// </summary>
    private async Task ReadInputReceiptAsync(TerminalView view)
    {
        Task<InputReceipt>? receipt = view.Scope.Receipts.Read(view.Id);
        InputReceipt result = receipt is null ? InputReceipt.None : await receipt.WaitAsync(view.Token);
        if (!CanUse(view)) return;
        view.InputReceipt = result;
        view.ReceiptRevision = receipt;
        if (result != InputReceipt.None) StateHasChanged();
    }

    /// <summary>
    /// Removes the stored entry only if it is still the task that was shown. If a newer detach has
    /// merged into it, the entry stays, and the reread shows the combined receipt.
    /// </summary>
    private async Task DismissInputReceiptAsync(TerminalView view, Task<InputReceipt>? revision)
    {
        if (!CanUse(view) || revision is null || !ReferenceEquals(view.ReceiptRevision, revision)) return;
        view.Scope.Receipts.Remove(view.Id, revision);
        await ReadInputReceiptAsync(view);
    }
    private void EditSearch(TerminalView view, ChangeEventArgs args)
    {
        if (!CanUse(view)) return;
        _search = args.Value?.ToString() ?? ""; _searchStatus = null;
    }

    private Task SearchKeyAsync(TerminalView view, KeyboardEventArgs args)
        => args.Key == "Enter" ? FindAsync(view, args.ShiftKey) : Task.CompletedTask;

    /// <summary>
    /// Requires a ready display and a search of 1 to 256 characters, matching the input's
    /// maxlength. A result is shown only if the search text has not changed while the find was
    /// running.
    /// </summary>
    private async Task FindAsync(TerminalView view, bool backwards)
    {
        if (!CanUse(view) || !view.Ready || view.Renderer is not { } renderer || _search.Length is 0 or > 256) return;
        string search = _search;
        try
        {
            bool found = await renderer.InvokeAsync<bool>("find", view.Token, view.Key, search, backwards);
            if (CanUse(view) && _search == search) _searchStatus = found ? "Match selected." : "No match in retained scrollback.";
        }
        catch (Exception) { if (CanUse(view)) DisplayFailed(view); }
    }

    /// <summary>
    /// Keeps the view open, so the body can offer "Reconnect display", but disposes the renderer
    /// while keeping its receipt and cancels the view token, which ends the pump and refuses
    /// further input.
    /// </summary>
    private void DisplayFailed(TerminalView view)
    {
        view.DisplayUnavailable = true;
        view.Ready = view.InputEnabled = false;
        DropRenderer(view, retainInputReceipt: true);
        view.Lifetime.Cancel();
        StateHasChanged();
    }

    /// <summary>
    /// Shows the exception's own message for InvalidOperationException (except its
    /// ObjectDisposedException subclass), ArgumentException and PlatformNotSupportedException; any
    /// other error gets the fallback text.
    /// </summary>
    private static string LaunchError(Exception exception, string fallback) => exception
        is InvalidOperationException and not ObjectDisposedException or ArgumentException or PlatformNotSupportedException
        ? exception.Message : fallback;

    private static string StateLabel(BackgroundShellInfo shell) => shell.Status switch
    {
        BackgroundShellStatus.Running => "Running",
        BackgroundShellStatus.Stopping => "Stopping. Checking processes.",
        BackgroundShellStatus.Exited => shell.ExitCode is { } value ? $"Exit code {value}" : "Exited",
        _ => "Stopped"
    };
    private static bool IsRunning(BackgroundShellInfo? shell) => shell?.Status == BackgroundShellStatus.Running;
    /// <summary>
    /// A shell that is stopping is neither running nor closable, so ChangeAsync ignores it and the
    /// action button is disabled.
    /// </summary>
    private static bool CanClose(BackgroundShellInfo shell)
        => shell.Status is BackgroundShellStatus.Exited or BackgroundShellStatus.Stopped;

    /// <summary>
    /// Releases the view before the scope so that its receipt is recorded in the scope's store. It
    /// then detaches the event handler and cancels the token, which ends MonitorAsync.
    /// </summary>
    private void ReleaseScope()
    {
        ReleaseView();
        Scope? scope = _scope;
        if (scope is null) return;
        _scope = null;
        scope.Control.Changed -= scope.OnChanged;
        scope.Lifetime.Cancel(); scope.Lifetime.Dispose();
    }

    /// <summary>
    /// By default the input receipt is kept; RefreshAsync passes false when the shell has
    /// disappeared. Clearing Scope.View stops OnChanged from signalling this view.
    /// </summary>
    private void ReleaseView(bool retainInputReceipt = true)
    {
        TerminalView? view = _view;
        if (view is null) return;
        _view = null;
        Volatile.Write(ref view.Scope.View, null);
        DropRenderer(view, retainInputReceipt);
        view.Lifetime.Cancel(); view.Lifetime.Dispose();
    }

    private static void DropRenderer(TerminalView view, bool retainInputReceipt)
    {
        if (view.Renderer is not { } renderer) return;
        view.Renderer = null;
        Task<InputReceipt> receipt = DisposeRendererAsync(renderer);
        // The dispose task is stored without being awaited, so a later view of the same shell
        // awaits it in ReadInputReceiptAsync before it draws.
        if (retainInputReceipt) view.Scope.Receipts.Record(view.Id, receipt);
    }

    /// <summary>
    /// Asks the renderer to dispose and keeps only the low two bits of its answer as receipt flags;
    /// for example, 3 maps to both flags and 5 maps to QueuedDiscarded. A timeout or error yields
    /// DeliveryUncertain. The JavaScript object reference is released in the background in every
    /// case.
    /// </summary>
    private static async Task<InputReceipt> DisposeRendererAsync(IJSObjectReference renderer)
    {
        try
        {
            using var timeout = new CancellationTokenSource(DetachReceiptTimeout);
            return (InputReceipt)(await renderer.InvokeAsync<int>("dispose", timeout.Token) & 3);
        }
        catch (Exception) { return InputReceipt.DeliveryUncertain; }
        finally { _ = ReleaseRendererReferenceAsync(renderer); }
    }

    private static async Task ReleaseRendererReferenceAsync(IJSObjectReference renderer)
    {
        try { await renderer.DisposeAsync(); }
        catch (Exception) { }
    }

    public ValueTask DisposeAsync()
    {
        ReleaseScope();
        _bridge?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A one-slot signal: a write made while a signal is already waiting is dropped, so bursts of
    /// changes collapse into a single wake-up of the one reader.
    /// </summary>
    private static Channel<bool> Signal() => Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });

    /// <summary>
    /// The binding and checkout revision are captured at render and closed over by the "New
    /// terminal" handler, so StartAsync can reject a click that belongs to an older render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        Scope? scope = _scope;
        if (scope is null) return;
        TaskCommandBinding? binding = _binding;
        int revision = scope.CheckoutRevision;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", PanelId);
        builder.AddAttribute(2, "class", "sess-shell-panel sess-terminal");
        builder.AddAttribute(3, "aria-label", "Task terminal");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sess-terminal__toolbar");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "sess-btn sess-btn--primary");
        builder.AddAttribute(9, "disabled", binding is null || _starting);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartAsync(scope, binding, revision)));
        builder.AddContent(11, "New terminal");
        builder.CloseElement();

        if (_sessions.Count > 0)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "role", "group");
            builder.AddAttribute(14, "aria-label", "Terminal sessions");
            builder.AddAttribute(15, "class", "sess-terminal__sessions");
            foreach (var entry in _sessions)
            {
                bool open = _view?.Id == entry.Shell.Id;
                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "type", "button");
                builder.AddAttribute(18, "class", "sess-chip sess-shell-chip " + (open ? "sess-shell-chip--open" : ""));
                builder.AddAttribute(19, "data-terminal-session", entry.Shell.Id);
                builder.AddAttribute(20, "aria-pressed", open ? "true" : "false");
                builder.AddAttribute(21, "title", entry.Shell.WorkingDirectory);
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(scope, entry, focus: true)));
                // Keying chips by shell id keeps each chip's DOM tied to its shell when StartAsync
                // moves a new session to the front.
                builder.SetKey(entry.Shell.Id);
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "sess-shell-chip__name");
                builder.AddContent(25, entry.Shell.Name);
                builder.AddMarkupContent(26, " · ");
                builder.AddContent(27, entry.Shell.StartedUtc.ToLocalTime().ToString("T"));
                builder.CloseElement();
                builder.AddMarkupContent(28, " ");
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "sess-shell-chip__state");
                builder.AddContent(31, StateLabel(entry.Shell));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        TerminalView? view = _view;
        if (view is not null && SelectedSession is { } selected)
        {
            bool canClose = CanClose(selected);
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "sess-btn sess-terminal__action");
            builder.AddAttribute(35, "disabled", _changing || selected.Status == BackgroundShellStatus.Stopping);
            // The same button closes a shell that has exited or stopped and stops any other shell,
            // with its label to match.
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeAsync(view, canClose)));
            builder.AddContent(37, canClose ? "Close terminal" : "Stop");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_checkingBinding || _bindingStatus is not null || _starting || _error is not null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "sess-terminal__messages");
            // A pending binding check hides any older binding error; the "Check folder" retry
            // appears only once the check has finished with an error.
            if (_checkingBinding)
            {
                builder.AddMarkupContent(40, "<p role=\"status\">Checking the task’s working folder…</p>");
            }
            else if (_bindingStatus is not null)
            {
                builder.OpenElement(41, "p");
                builder.AddAttribute(42, "role", "status");
                builder.AddContent(43, _bindingStatus);
                builder.AddMarkupContent(44, " ");
                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "type", "button");
                builder.AddAttribute(47, "class", "sess-btn");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckBinding(scope)));
                builder.AddContent(49, "Check folder");
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_starting)
                builder.AddMarkupContent(50, "<p role=\"status\">Starting terminal…</p>");
            if (_error is not null)
            {
                builder.OpenElement(51, "p");
                builder.AddAttribute(52, "class", "sess-error");
                builder.AddAttribute(53, "role", "alert");
                builder.AddContent(54, _error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        TerminalView? active = _view;
        if (active is not null && SelectedSession is { } shell)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "sess-terminal__body");
            builder.AddAttribute(57, "data-terminal-view", active.Key);
            // Keying the body on the view object rebuilds it for each new TerminalView, so _screen
            // captures a new element for each new renderer.
            builder.SetKey(active);

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "sess-terminal__details");
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "class", "sess-terminal__location");
            builder.AddAttribute(62, "title", shell.WorkingDirectory);
            builder.AddContent(63, "Launch folder ");
            builder.OpenElement(64, "code");
            builder.AddContent(65, shell.WorkingDirectory);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(66, " ");
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "sess-terminal__state");
            builder.AddAttribute(69, "role", "status");
            // Attaching stays true until the first page is drawn or the display fails.
            builder.AddContent(70, active.Attaching ? "Restoring display. Input paused." : StateLabel(shell));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(71, " ");

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "sess-terminal__screen");
            builder.AddAttribute(74, "data-task-terminal-input");
            builder.AddElementReferenceCapture(75, value => _screen = value);
            builder.CloseElement();

            if (active.InputReceipt != InputReceipt.None)
            {
                // Captured so that Dismiss acts on the receipt that was shown, even if a newer one
                // is stored by the time of the click.
                Task<InputReceipt>? receiptRevision = active.ReceiptRevision;
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "sess-terminal__receipt");
                builder.AddAttribute(78, "role", "status");
                builder.OpenElement(79, "span");
                if (active.InputReceipt.HasFlag(InputReceipt.QueuedDiscarded))
                    builder.AddMarkupContent(80, "<span>Queued terminal input was discarded.</span>");
                if (active.InputReceipt.HasFlag(InputReceipt.DeliveryUncertain))
                    builder.AddMarkupContent(81, "<span>Input in progress may have reached the shell. Check before retyping.</span>");
                builder.CloseElement();
                builder.AddMarkupContent(82, " ");
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "type", "button");
                builder.AddAttribute(85, "class", "sess-btn");
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissInputReceiptAsync(active, receiptRevision)));
                builder.AddContent(87, "Dismiss");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "sess-terminal__find");
            builder.OpenElement(90, "input");
            builder.AddAttribute(91, "class", "sc-input");
            builder.AddAttribute(92, "type", "search");
            builder.AddAttribute(93, "aria-label", "Find in terminal");
            builder.AddAttribute(94, "placeholder", "Find in terminal");
            builder.AddAttribute(95, "spellcheck", "false");
            builder.AddAttribute(96, "maxlength", "256");
            builder.AddAttribute(97, "value", _search);
            builder.AddAttribute(98, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditSearch(active, args)));
            builder.AddAttribute(99, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => SearchKeyAsync(active, args)));
            builder.CloseElement();
            builder.AddMarkupContent(100, " ");
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "type", "button");
            builder.AddAttribute(103, "class", "sess-btn");
            // Find needs a drawn display and a non-empty search, matching the checks in FindAsync.
            builder.AddAttribute(104, "disabled", !active.Ready || _search.Length == 0);
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FindAsync(active, true)));
            builder.AddContent(106, "Previous");
            builder.CloseElement();
            builder.AddMarkupContent(107, " ");
            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "type", "button");
            builder.AddAttribute(110, "class", "sess-btn");
            builder.AddAttribute(111, "disabled", !active.Ready || _search.Length == 0);
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FindAsync(active, false)));
            builder.AddContent(113, "Next");
            builder.CloseElement();
            if (_searchStatus is not null)
            {
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "role", "status");
                builder.AddContent(116, _searchStatus);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (active.HistoryTrimmed)
            {
                builder.OpenElement(117, "p");
                builder.AddAttribute(118, "class", "sess-terminal__history");
                builder.AddAttribute(119, "role", "status");
                builder.AddMarkupContent(120, " Older output was dropped. ");
                if (active.Ready)
                    builder.AddMarkupContent(121, "<span>The display was rebuilt from retained output.</span>");
                builder.CloseElement();
            }
            if (shell.OutputIncomplete)
                builder.AddMarkupContent(122, "<p class=\"sess-terminal__history\" role=\"status\">Some terminal output could not be captured.</p>");
            if (active.DisplayUnavailable)
            {
                builder.OpenElement(123, "p");
                builder.AddAttribute(124, "class", "sess-terminal__history");
                builder.AddAttribute(125, "role", "alert");
                builder.AddMarkupContent(126, "The terminal display lost its connection. ");
                builder.OpenElement(127, "button");
                builder.AddAttribute(128, "type", "button");
                builder.AddAttribute(129, "class", "sess-btn");
                builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reattach(active)));
                builder.AddContent(131, "Reconnect display");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (_sessions.Count == 0 && binding is not null)
        {
            builder.OpenElement(132, "p");
            builder.AddAttribute(133, "class", "sess-terminal__history");
            builder.AddContent(134, "Launch folder ");
            builder.OpenElement(135, "code");
            builder.AddAttribute(136, "title", binding.WorkingDirectory);
            builder.AddContent(137, binding.WorkingDirectory);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Flags that a detached renderer reports about input; their values are the two bits kept by
    /// DisposeRendererAsync, and merged receipts combine them with OR.
    /// </summary>
    [Flags]
    private enum InputReceipt
    {
        None = 0,
        QueuedDiscarded = 1 << 0,
        DeliveryUncertain = 1 << 1
    }

    /// <summary>
    /// State for one control and attachment generation: cancellation for all background work, the
    /// binding and session revision counters, the refresh signal, the open view and the control's
    /// shared receipt store.
    /// </summary>
    private sealed class Scope
    {
        public readonly CancellationTokenSource Lifetime = new();
        public Scope(ITaskCommandControl control, ITaskTerminalControl terminal, int generation, int checkout)
        {
            Control = control;
            Terminal = terminal;
            Generation = generation;
            LastCheckoutRevision = checkout;
            Token = Lifetime.Token;
            // Shares one receipt store among all scopes created for the same control.
            Receipts = ReceiptsByOwner.GetValue(control, _ => new());
        }
        public ITaskCommandControl Control { get; }
        public ITaskTerminalControl Terminal { get; }
        public int Generation { get; }
        /// <summary>
        /// LastCheckoutRevision mirrors the CheckoutRevision parameter to detect when it changes;
        /// CheckoutRevision is an internal counter bumped by each binding check.
        /// </summary>
        public int LastCheckoutRevision { get; set; }
        public int CheckoutRevision { get; set; }
        public int SessionsRevision { get; set; }
        public CancellationToken Token { get; }
        /// <summary>
        /// A field rather than a property, so it can be passed by ref to Volatile.Read and
        /// Volatile.Write.
        /// </summary>
        public TerminalView? View;
        public readonly Channel<bool> Changes = TaskTerminalPanel.Signal();
        public TerminalInputReceipts Receipts { get; }
        /// <summary>
        /// Ignores events for other tasks. An event for the open shell wakes its output pump, and
        /// any event that is not an output event triggers a session refresh; output from other
        /// shells causes neither.
        /// </summary>
        public void OnChanged(BackgroundShellChange change)
        {
            if (change.Owner != Control.TaskId) return;
            TerminalView? view = Volatile.Read(ref View);
            if (change.ShellId == view?.Id) view.Output.Writer.TryWrite(true);
            if (change.Kind != BackgroundShellChangeKind.Output) Changes.Writer.TryWrite(true);
        }
    }

    /// <summary>
    /// Per-control store of input receipts keyed by shell id, guarded by a lock. When a new id
    /// arrives at 64 entries, the entry with the lowest sequence is evicted; recording an existing
    /// id merges the results with OR and gives the entry a new sequence. For example,
    /// QueuedDiscarded (1) recorded after DeliveryUncertain (2) reads back as 3.
    /// </summary>
    private sealed class TerminalInputReceipts
    {
        private readonly Lock _gate = new();
        private readonly Dictionary<string, (long Sequence, Task<InputReceipt> Result)> _entries = [];
        private long _sequence;
        private const int Capacity = 64;

        public Task<InputReceipt>? Read(string id)
        {
            lock (_gate) return _entries.TryGetValue(id, out var entry) ? entry.Result : null;
        }
        public void Record(string id, Task<InputReceipt> receipt)
        {
            lock (_gate)
            {
                if (_entries.TryGetValue(id, out var existing)) receipt = MergeAsync(existing.Result, receipt);
                else if (_entries.Count == Capacity)
                    _entries.Remove(_entries.MinBy(pair => pair.Value.Sequence).Key);
                _entries[id] = (++_sequence, receipt);
            }
        }
        /// <summary>
        /// With expected set, the entry is removed only if it still holds that same task; a merged
        /// entry is a new task and survives.
        /// </summary>
        public void Remove(string id, Task<InputReceipt>? expected = null)
        {
            lock (_gate)
                if (_entries.TryGetValue(id, out var entry) && (expected is null || ReferenceEquals(entry.Result, expected)))
                    _entries.Remove(id);
        }
        private static async Task<InputReceipt> MergeAsync(Task<InputReceipt> older, Task<InputReceipt> newer)
            => await older.ConfigureAwait(false) | await newer.ConfigureAwait(false);
    }

    /// <summary>
    /// One opened display of a shell. Each instance has a new key, so renderer callbacks carrying
    /// an older key are refused, and its own token ends that display's pump and input work.
    /// </summary>
    private sealed class TerminalView
    {
        public readonly CancellationTokenSource Lifetime = new();
        public readonly Channel<bool> Output = TaskTerminalPanel.Signal();
        /// <summary>
        /// 0 when idle and 1 while an input or resize operation runs; it is changed only through
        /// Interlocked.Exchange.
        /// </summary>
        public int InputPending;
        public TerminalView(Scope scope, TaskCommandBinding binding, string id, bool focus, bool fresh)
        {
            Scope = scope;
            Binding = binding;
            Id = id;
            Focus = focus;
            Fresh = fresh;
            Token = Lifetime.Token;
        }
        public string Key { get; } = Guid.NewGuid().ToString("N");
        public Scope Scope { get; }
        public TaskCommandBinding Binding { get; }
        public string Id { get; }
        public bool Focus { get; }
        public bool Fresh { get; }
        public CancellationToken Token { get; }
        public Microsoft.JSInterop.IJSObjectReference? Renderer;
        public bool Started, Ready, InputEnabled, HistoryTrimmed, DisplayUnavailable;
        /// <summary>
        /// True from creation until the display is ready or has failed; the status line shows that
        /// input is paused during this time.
        /// </summary>
        public bool Attaching => !Ready && !DisplayUnavailable;
        public InputReceipt InputReceipt;
        public Task<InputReceipt>? ReceiptRevision;
    }
}
