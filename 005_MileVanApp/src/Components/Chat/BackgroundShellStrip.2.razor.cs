namespace MileVan.App.Components.Chat;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Coding.Tools.BackgroundShell;

/// <summary>A chip strip that surfaces long-lived shell jobs.
/// Launched shells live in the manager's background tier, detached from the
/// foreground turn, outside the store's tracked-operation set. The registry
/// publishes lifecycle changes, so the strip reacts to work it did not
/// launch.</summary>
public class BackgroundShellStrip : ComponentBase, IDisposable
{
    /// <summary>Buffered output shown for the opened chip.</summary>
    const int TailBytes = 8192;

    IReadOnlyList<BackgroundShellInfo> _shells = Array.Empty<BackgroundShellInfo>();
    string? _openId;
    string _output = "";
    bool _busy;

    // Quick successive registry events collapse into one refresh: the flag is
    // touched by the pool thread and the UI dispatcher, so it is exchanged and
    // reset atomically around each refresh.
    int _refreshPending;
    BackgroundShellManager? _subscribed;
    string? _subscribedSession;
    bool _disposed;

    [Parameter] public BackgroundShellManager? Manager { get; set; }

    [Parameter] public string SessionId { get; set; } = "";

    protected override void OnParametersSet()
    {
        // Blazor calls this on every parent render; resubscribing only on a real manager or
        // session change avoids duplicate handlers and needless resets.
        if (ReferenceEquals(_subscribed, Manager) && _subscribedSession == SessionId)
            return;

        // Detach from the old manager first so its events stop reaching a strip now bound
        // elsewhere.
        if (_subscribed is not null)
            _subscribed.Changed -= OnChanged;
        _subscribed = Manager;
        _subscribedSession = SessionId;
        // State from the previous session must not flash under the new one; the immediate refresh
        // repopulates it.
        _openId = null;
        _output = "";
        _shells = Array.Empty<BackgroundShellInfo>();
        if (Manager is not null)
        {
            Manager.Changed += OnChanged;
            ScheduleRefresh(TimeSpan.Zero);
        }
    }

    static string StateLabel(BackgroundShellInfo shell) => shell.Status switch
    {
        BackgroundShellStatus.Running => "running",
        BackgroundShellStatus.Exited when shell.ExitCode is { } code => $"exited {code}",
        BackgroundShellStatus.Exited => "exited",
        _ => "stopped",
    };

    /// <summary>All changes reconcile against the current chips: the identity
    /// of what was open may have gone by the time the debounce fires. Other
    /// sessions' changes are not newer state but none of this surface.</summary>
    void OnChanged(BackgroundShellChange change)
    {
        if (change.Owner != _subscribedSession)
            return;
        // Output events only matter for the opened chip, since only its tail is shown; lifecycle
        // events for any shell in this session still refresh.
        if (change.Kind == BackgroundShellChangeKind.Output && change.ShellId != _openId)
            return;
        ScheduleRefresh(TimeSpan.FromMilliseconds(200));
    }

    /// <summary>Collapses registry events into one refresh that runs entirely
    /// off the UI thread: List() ends with a durable-store write, which must
    /// never happen while the renderer is rendering.</summary>
    void ScheduleRefresh(TimeSpan delay)
    {
        if (Interlocked.Exchange(ref _refreshPending, 1) == 1)
            return;
        _ = Task.Run(async () =>
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);
            // The flag is cleared before the reader reads: an event that lands
            // mid-refresh schedules another pass rather than being lost.
            Interlocked.Exchange(ref _refreshPending, 0);
            var manager = _subscribed;
            var session = _subscribedSession;
            var openId = _openId;
            // Captured before the null check so the snapshot is tied to the subscription and open
            // chip as they stood at read time; the dispatcher callback compares against these to
            // spot a swap.
            if (manager is null || session is null || _disposed)
                return;
            var output = "";
            IReadOnlyList<BackgroundShellInfo> shells;
            try
            {
                // Peek runs only if the open shell is still listed, so a vanished id reads nothing
                // and the panel closes on the dispatcher.
                shells = manager.List(session);
                if (openId is not null && shells.Any(s => s.Id == openId))
                    output = manager.Peek(session, openId, TailBytes);
            }
            catch (InvalidOperationException)
            {
                // OnReaderError overlap fails fast; the next change refreshes.
                shells = Array.Empty<BackgroundShellInfo>();
            }
            // Cheap early exit before marshalling; the dispatcher check below still covers a
            // dispose that lands after this point.
            if (_disposed)
                return;
            await InvokeAsync(() =>
            {
                // Dispose and subscription swaps ran while the refresh was off
                // thread: a stale snapshot must not land on the new state.
                if (_disposed || !ReferenceEquals(manager, _subscribed) || session != _subscribedSession)
                    return;
                _shells = shells;
                // The output belongs to the chip that was open when the read began; if the user
                // toggled meanwhile, keep the cleared output rather than show another shell's
                // tail.
                if (_openId == openId)
                    _output = output;
                // A shell forgotten or dropped from the list closes its panel, so the panel never
                // renders for an id missing from _shells.
                if (_openId is not null && !shells.Any(s => s.Id == _openId))
                {
                    _openId = null;
                    _output = "";
                }
                StateHasChanged();
            });
        });
    }

    void Toggle(string id)
    {
        // Clicking the open chip closes it; clicking another switches. Output is cleared at once
        // so the old tail never shows under the new chip.
        _openId = _openId == id ? null : id;
        _output = "";
        ScheduleRefresh(TimeSpan.Zero);
    }

    async Task StopAsync(string id) => await RunAsync(manager => manager.Stop(SessionId, id));

    async Task RemoveAsync(string id) => await RunAsync(manager => manager.Forget(SessionId, id));

    async Task RunAsync(Action<BackgroundShellManager> action)
    {
        var manager = Manager;
        if (manager is null)
            return;
        // Disables Stop and Remove in the panel while an action runs, so a double click does not
        // queue a second Stop or Forget.
        _busy = true;
        try
        {
            // Stop escalates with a blocking WaitForExit; Forget deletes
            // working files. Both stay off the UI thread.
            await Task.Run(() => action(manager));
        }
        catch (InvalidOperationException)
        {
            // An exec holds the shell; the operator retries once it frees.
        }
        finally { _busy = false; }
        // Refresh runs even after a failed action so the chip reflects whatever state the shell
        // actually reached.
        ScheduleRefresh(TimeSpan.Zero);
    }

    public void Dispose()
    {
        // Set before unsubscribing so a refresh already in flight sees it and drops its result.
        _disposed = true;
        if (_subscribed is not null)
            _subscribed.Changed -= OnChanged;
        _subscribed = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no shells the strip renders nothing at all, not an empty labelled region.
        if (_shells.Count == 0)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sess-shells");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Background shells");
        builder.AddMarkupContent(4, "<span class=\"sess-shells__label\">Background</span>");
        foreach (var shell in _shells)
        {
            var id = shell.Id;
            var isOpen = id == _openId;
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "sess-chip sess-shell-chip " + (isOpen ? "sess-shell-chip--open" : ""));
            builder.AddAttribute(8, "title", shell.Command);
            builder.AddAttribute(9, "aria-expanded", isOpen ? "true" : "false");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(id)));
            // Keyed by shell id so Blazor reuses each chip's button as the list reorders or
            // shrinks, rather than matching by position.
            builder.SetKey(id);
            if (shell.IsRunning)
                builder.AddMarkupContent(11, "<span class=\"sess-running__dot\" aria-hidden=\"true\"></span>");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "sess-shell-chip__name");
            builder.AddContent(14, shell.Name);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n                ");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "sess-shell-chip__state");
            builder.AddContent(18, StateLabel(shell));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Looked up by id rather than kept as a reference, since each refresh replaces _shells
        // with a new snapshot.
        var current = _shells.FirstOrDefault(s => s.Id == _openId);
        if (current is null)
            return;

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "sess-shell-panel");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "sess-shell-panel__head");
        builder.OpenElement(23, "strong");
        builder.AddAttribute(24, "class", "sess-shell-panel__name");
        builder.AddContent(25, current.Name);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n                ");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "sess-muted");
        builder.AddAttribute(29, "title", current.WorkingDirectory);
        builder.AddContent(30, current.Command);
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n                ");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "sess-shell-panel__actions");
        if (current.IsRunning)
        {
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "class", "sess-btn");
            builder.AddAttribute(37, "disabled", _busy);
            // current.Id is captured at render time; the callback acts on the shell shown, even if
            // the open chip changes before the click lands.
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StopAsync(current.Id)));
            builder.AddContent(39, "Stop");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "sess-btn");
            builder.AddAttribute(43, "disabled", _busy);
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(current.Id)));
            builder.AddContent(45, "Remove");
            builder.CloseElement();
        }
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "sess-btn");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(current.Id)));
        builder.AddContent(50, "Close");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n            ");
        builder.OpenElement(52, "pre");
        builder.AddAttribute(53, "class", "sess-shell-panel__output");
        // An empty tail, whether not yet read or genuinely empty, shows a placeholder so the pre
        // block never collapses to nothing.
        builder.AddContent(54, _output.Length == 0 ? "No output yet." : _output);
        builder.CloseElement();
        builder.CloseElement();
    }
}
