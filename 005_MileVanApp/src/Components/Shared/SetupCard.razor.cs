/*
 * Shows connection setup status in a Blazor component, lets the user save an API key or install a
 * subscription CLI, and keeps its SetupStatus in step with State. All reads go through one
 * in-flight loop held in _read, which rereads until neither State.SetupIdentity nor
 * _manualRevision moved during a read, and only then publishes through StatusChanged. SetupChanged
 * events are merged onto the render dispatcher and cause a refresh only when the observed identity
 * differs. DisposeAsync cancels the lifetime token and waits for the loop before disposing the
 * token source.
 */
using Microsoft.AspNetCore.Components;
using MileVan.Hosting;

namespace MileVan.App.Components.Shared;

public partial class SetupCard : ComponentBase, IAsyncDisposable
{
    private string _provider = SetupStatus.ApiKeyProviders[0];
    private string _key = "";
    private string? _message;
    private string? _installingCli;
    private bool _busy;
    private bool _reportCheck;
    [Parameter] public EventCallback<SetupStatus> StatusChanged { get; set; }
    [Parameter] public RenderFragment? ConfiguredContent { get; set; }
    [Parameter] public SetupStatus? Initial { get; set; }
    [Parameter] public bool ShowFallback { get; set; } = true;
    public SetupStatus? Status { get; private set; }
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _read;
    /// <summary>
    /// Identity the current Status was read against; SetupChanged compares it with
    /// State.SetupIdentity to skip rereads that would change nothing.
    /// </summary>
    private (long Revision, Hosting.WorkspaceHost? Workspace, bool AllowDefault)? _observed;
    /// <summary>
    /// Holds 0 or 1 and is set with Interlocked, so a burst of SetupChanged events queues at most
    /// one dispatcher callback.
    /// </summary>
    private int _notificationQueued;
    private volatile bool _disposed;
    /// <summary>
    /// _inputRevision counts key-field edits so a save clears only unchanged input; _manualRevision
    /// bumps on explicit or post-save refreshes, which makes a running read discard its result and
    /// read again.
    /// </summary>
    private long _inputRevision, _manualRevision;
    private void InputChanged() { _inputRevision++; }

    protected override async Task OnInitializedAsync()
    {
        State.SetupChanged += SetupChanged;
        if (Initial is null)
        {
            await RefreshAsync();
            return;
        }

        // Recording the identity with the supplied status stops a later SetupChanged for the same
        // identity from triggering a reread.
        _observed = State.SetupIdentity;
        Status = Initial;
        await StatusChanged.InvokeAsync(Status);
    }
    private void SetupChanged()
    {
        // Exchange returns the old flag, so a nonzero result means a callback is already queued.
        if (_disposed || Interlocked.Exchange(ref _notificationQueued, 1) != 0) return;
        _ = InvokeAsync(() =>
        {
            // The flag is cleared before comparing, so events raised after this point queue a
            // fresh callback.
            Interlocked.Exchange(ref _notificationQueued, 0);
            if (!_disposed && _observed != State.SetupIdentity) _ = RefreshAsync();
        });
    }

    private async Task InstallCliAsync(SydeTor.Coding.Routing.SubscriptionCliLaneDescriptor cli)
    {
        if (_disposed || _busy) return;
        _busy = true;
        _installingCli = cli.ProviderName;
        _message = $"Installing {cli.DisplayName} ({cli.NpmPackage})…";
        StateHasChanged();
        try
        {
            // Each progress line goes back through InvokeAsync and replaces the message, so only
            // the latest line shows.
            IProgress<string> progress = new Progress<string>(line =>
            {
                if (_disposed || string.IsNullOrWhiteSpace(line)) return;
                _ = InvokeAsync(() =>
                {
                    _message = $"{cli.DisplayName}: {line}";
                    StateHasChanged();
                });
            });
            var outcome = await State.InstallSubscriptionCliAsync(cli.ProviderName, progress, _lifetime.Token);
            if (_disposed) return;
            if (!outcome.Succeeded)
            {
                _message = outcome.ErrorSummary ?? $"Could not install {cli.DisplayName}.";
                return;
            }

            _message = outcome.NeedsLogin
                ? $"Installed {cli.DisplayName}. Run `{cli.LoginCommandHint}` to sign in."
                : $"{cli.DisplayName} is ready.";
            // afterSave bumps the manual revision, so a read already running when the install
            // finished is redone.
            await RefreshAsync(afterSave: true);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return;
        }
        catch (Exception exception)
        {
            _message = $"Could not install {cli.DisplayName}: {exception.Message}";
        }
        finally
        {
            _installingCli = null;
            _busy = false;
            if (!_disposed) StateHasChanged();
        }
    }

    private async Task RefreshAsync(bool reportResult = false, bool afterSave = false)
    {
        if (_disposed) return;
        if (reportResult || afterSave) _manualRevision++;
        if (reportResult)
        {
            _reportCheck = true;
            _busy = true;
        }
        // Joins the running loop if there is one; the revision bump above makes that loop take
        // another pass.
        await (_read ??= ReadUntilCurrentAsync());
    }

    protected virtual Task<SetupStatus> ReadProjectionAsync(CancellationToken ct)
        => Task.Run(() => State.ReadSetupStatusAsync(ct), ct);

    private async Task ReadUntilCurrentAsync()
    {
        // Yielding first makes this method return before any work, so `_read ??=` assigns the task
        // before the finally block nulls it.
        await Task.Yield();
        try
        {
            while (!_disposed)
            {
                var identity = State.SetupIdentity;
                var manual = _manualRevision;
                SetupStatus status;
                try { status = await ReadProjectionAsync(_lifetime.Token); }
                catch (OperationCanceledException) when (_disposed) { return; }
                catch
                {
                    if (_disposed) return;
                    // A failure is final only if nothing changed during the read; if the identity
                    // or manual revision moved, the loop retries.
                    if (identity == State.SetupIdentity && manual == _manualRevision)
                    {
                        // An empty status replaces a missing one so the card can leave its loading
                        // state.
                        Status ??= new([], [], [], 0);
                        _observed = identity;
                        _message = "Could not check saved connections. Try again or open provider settings.";
                        return;
                    }
                    continue;
                }
                if (_disposed) return;
                if (identity == State.SetupIdentity && manual == _manualRevision)
                {
                    Status = status;
                    _observed = identity;
                    if (_reportCheck) _message = status.HasStartingConfiguration ? null : "No connection setup found. Install a CLI, save a key, or connect a model source.";
                    await StatusChanged.InvokeAsync(status);
                    // The StatusChanged handler may itself change setup; if identity or revision
                    // moved, the loop publishes again.
                    if (identity == State.SetupIdentity && manual == _manualRevision) return;
                }
            }
        }
        finally
        {
            // _busy is cleared only when a reported check set it.
            if (_reportCheck) _busy = false;
            _reportCheck = false;
            // Cleared so the next RefreshAsync starts a new loop instead of awaiting a finished
            // one.
            _read = null;
            if (!_disposed) { StateHasChanged(); }
        }
    }

    private async Task SaveKeyAsync()
    {
        var value = _key.Trim();
        if (_busy || value.Length == 0) return;
        var provider = _provider;
        // Captured so that text typed while the save runs is not cleared afterwards.
        var inputRevision = _inputRevision;
        _busy = true;
        try
        {
            await Task.Run(() => State.ApiKeys.SetApiKeyAsync(provider, value));
            if (!_disposed && _inputRevision == inputRevision) _key = "";
            if (State.Workspace is not null) await State.ReloadWorkspaceAsync();
            if (!_disposed) _message = $"Saved the {provider} key. Provider access is unverified.";
        }
        catch (Exception exception)
        {
            _message = $"Could not save the key: {exception.Message}";
        }
        finally
        {
            _busy = false;
        }
        // Runs after failures too, so the card shows the latest state either way.
        await RefreshAsync(afterSave: true);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        State.SetupChanged -= SetupChanged;
        _lifetime.Cancel();
        // Waiting for the loop keeps it from using the token after the source is disposed.
        try { if (_read is { } read) await read; }
        finally { _lifetime.Dispose(); }
    }
    /// <summary>
    /// For example, provider "x" with no model gives "x default".
    /// </summary>
    private static string StartingLabel(SetupStatus status) => (status.StartingProvider, status.StartingModel) switch
    {
        (null, null) => "Automatic",
        (null, not null) => status.StartingModel,
        (not null, null) => status.StartingProvider + " default",
        _ => $"{status.StartingProvider} / {status.StartingModel}"
    };
    /// <summary>
    /// The Unchecked arm with a saved choice must come before the plain Unchecked arm, or it would
    /// never match.
    /// </summary>
    private static string FallbackLabel(SetupStatus status) => status.Fallback.State switch
    {
        Hosting.CodingRefusalFallbackState.Configured => status.Fallback.Lane is { } lane ? $"Found in last check · {lane.Model}" : "Configured",
        Hosting.CodingRefusalFallbackState.Off => "Handoff off",
        Hosting.CodingRefusalFallbackState.NotPreferred => "Preference off",
        Hosting.CodingRefusalFallbackState.Unavailable => "Unavailable",
        Hosting.CodingRefusalFallbackState.Unchecked when status.HasSavedFallbackChoice => "Configured · inventory unchecked",
        Hosting.CodingRefusalFallbackState.Unchecked => "Inventory unchecked",
        _ => "Not configured in local setup"
    };
    /// <summary>
    /// Any location not listed is shown as "Unverified".
    /// </summary>
    private static string Location(SydeTor.Coding.Routing.CodingModelLocation location) => location switch
    {
        SydeTor.Coding.Routing.CodingModelLocation.ThisComputer => "This device",
        SydeTor.Coding.Routing.CodingModelLocation.SelfOwned => "Remote server",
        SydeTor.Coding.Routing.CodingModelLocation.ExternalService => "Hosted endpoint",
        _ => "Unverified"
    };
}
