/*
 * Settings page code-behind that loads, edits and saves app preferences, repository permission
 * decisions, subscription CLIs, the default model and the Chrome connection. On initialization it
 * awaits a fixed sequence of loaders, moving blocking reads onto worker threads with Task.Run, and
 * subscribes to State.Changed so that return destination, keys and favorites refresh through a
 * loop that merges overlapping change events. The default-model editor keeps a lane/model draft
 * next to a baseline taken from preferences. A generation counter lets only the newest model
 * lookup write its results, and saving is refused when stored defaults moved away from the
 * baseline. The CLI status check, install and sign-in share one busy flag, so at most one of them
 * runs at a time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.Secrets;
using System.Text.Json.Nodes;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Goals;

namespace MileVan.App.Components.Pages;

/// <summary>Settings: appearance, lanes, computer, web search, connections, and advanced configuration.</summary>
[Route("/settings")]
public partial class Settings : ComponentBase, IDisposable
{
    private string? _defaultFavoritesError;
    private RepositoryPermissionInspection? _repositoryRules;
    private string? _repositoryRulesError;
    /// <summary>
    /// _cliBusy is shared by the status check, install and sign-in, so starting any one blocks the
    /// others; _cliChecking is set only during the status check.
    /// </summary>
    private bool _cliBusy, _cliChecking;
    private string? _installingCliProvider, _cliProgress;
    private bool _braveConfigured;
    private ElementReference _credentialsDialog;
    private string? _defaultModelStatus;
    private bool _defaultModelsLoading;
    /// <summary>
    /// Incremented on every lane change; a model lookup writes its results only while this still
    /// equals the value it captured, so a slow lookup for an earlier lane cannot overwrite a later
    /// one.
    /// </summary>
    private int _defaultModelGeneration;
    /// <summary>
    /// Preference values as last loaded or saved; SaveDefaultModelAsync compares stored preferences
    /// against these to detect edits made elsewhere.
    /// </summary>
    private string? _defaultLaneBaseline;
    private string? _defaultModelBaseline;
    private string _chromeStatus = "";
    private bool _connectingChrome;
    private string? _modelHistoryError;
    private bool _busy;
    private string? _message;
    private bool _messageIsError;
    private string? _returnSessionId;
    private decimal _attachmentFileMb, _attachmentTotalMb;
    private int _attachmentCount, _attachmentText;
    private int _limitMinutes, _limitTools;
    private long _limitTokens;
    private int _limitIterations;
    private bool _allowCodexApps, _allowClaudeAi;
    private bool _mcpTrusted, _mcpRequired;
    private GoalStoreInventoryReport? _goalStorage;
    private string? _goalStorageError;
    private bool _compacting;
    private string? _selfImprovementDetected;

    private ModelFavorite? DefaultModelFavorite
    {
        get
        {
            // Matches the lane name exactly and case-sensitively, unlike the case-insensitive
            // lookups used when loading and saving; only the Model part of the split selection is
            // kept.
            var lane = AvailableLanes().FirstOrDefault(l => l.Name == _defaultModelLane);
            return lane is null || string.IsNullOrWhiteSpace(_defaultModel)
                ? null
                : new(lane.Provider, ModelReasoningSelection.Split(_defaultModel.Trim()).Model, lane.Name);
        }
    }

    /// <summary>
    /// A favorite counts as available only when a current lane has both its name and its provider,
    /// so a pin whose lane now points at another provider is rejected.
    /// </summary>
    private bool DefaultFavoriteAvailable(ModelFavorite favorite) => AvailableLanes()
        .Any(l => l.Name == favorite.Lane && l.Provider == favorite.Provider);

    private async Task LoadDefaultFavoritesAsync()
    {
        try
        {
            // A null favorites list becomes an empty array; if the read throws, the previously
            // loaded favorites stay and only the error text is set.
            _defaultFavorites = await Task.Run(() => State.Preferences.Current.FavoriteModels?.ToArray() ?? []);
            _defaultFavoritesError = null;
        }
        catch (Exception)
        {
            _defaultFavoritesError = "Pinned models could not be loaded. Reopen Settings to retry.";
        }
    }

    private async Task ChangeDefaultFavoriteAsync(ModelFavoriteChange change)
    {
        // Persists the pin or unpin, then reloads, so the list shows what was stored.
        await Task.Run(() => State.Preferences.SetModelFavorite(change.Favorite, change.Pinned));
        await LoadDefaultFavoritesAsync();
    }

    private async Task ChooseDefaultFavoriteAsync(ModelFavorite favorite)
    {
        // Throws before the draft is touched, so lane and model are unchanged when the favorite's
        // lane/provider pair is not offered.
        if (!DefaultFavoriteAvailable(favorite)) throw new InvalidOperationException("This provider is unavailable.");
        _defaultModelLane = favorite.Lane; _defaultModel = favorite.Model;
        // Reloads the lane's model list while keeping the favorite's model as the draft.
        await RefreshDefaultModelsAsync();
    }

    [SupplyParameterFromQuery(Name = "open")]
    public string? OpenDialog { get; set; }

    /// <summary>When the dialog came from a Cloud panel warning, this is where "Move" puts it.</summary>
    [SupplyParameterFromQuery(Name = "source")]
    public string? ProviderSource { get; set; }

    private bool AdvancedOpen => OpenDialog is not null && AdvancedIds.Contains(OpenDialog);

    private UserSettingsFile SettingsFile => State.UserSettings;

    private static string NativeApprovalNote => "Native lanes (Claude Code, Codex, Gemini CLI, Grok Build CLI agents) run their own tools without "
        + DesktopHost.ApplicationTitle + "'s prompts and rules, so while the mode asks or deny rules exist they are skipped and the next non-native lane runs instead.";

    /// <summary>
    /// True when the policy built from the current mode plus merged user and repository rules
    /// restricts; NativeApprovalNote describes the effect on native lanes.
    /// </summary>
    private bool NativeOff => CodingPermissionPolicy.From(Prefs.Mode, RepositoryPermissionRules.Merge(_permissionRules, _repositoryRules)).Restricts;

    private async Task LoadRepositoryRulesAsync()
    {
        // Workspace is read once so services and root come from the same workspace across the
        // await; any inspection failure clears the rules instead of reporting an error.
        var workspace = State.Workspace;
        if (workspace is null) { _repositoryRules = null; return; }
        var services = workspace.Services;
        var root = workspace.RepositoryRoot;
        try { _repositoryRules = await Task.Run(() => MileVanPermissions.InspectRepositoryAsync(services, root)); }
        catch (Exception) { _repositoryRules = null; }
    }

    private async Task DecideRepositoryRulesAsync(RepositoryPermissionInspection rules, bool allow)
    {
        // Returns without change when there is no workspace or no approval store is registered.
        if (State.Workspace is not { } workspace || workspace.Services.GetService<ICodingRepositorySettingsApprovalStore>() is not { } approvals) return;
        _busy = true;
        try
        {
            var root = workspace.RepositoryRoot;
            // Approval is tied to the inspected SHA-256; an allow with no hash records nothing,
            // but the rules are still reloaded below.
            if (allow && rules.Sha256 is not null) await Task.Run(() => approvals.ApproveAsync(root, rules.Sha256));
            else if (!allow) await Task.Run(() => approvals.RevokeAsync(root));
            await LoadRepositoryRulesAsync();
        }
        catch (Exception ex) { _repositoryRulesError = "Could not save the decision: " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// A null value falls back to "system".
    /// </summary>
    private void SetTheme(ChangeEventArgs e) => UpdatePref(p => p.Theme = e.Value?.ToString() ?? "system");

    private void SetMode(object? value)
    {
        // Values that do not parse as a mode are ignored, leaving the preference unchanged.
        if (!CodingPermissionPolicy.TryParse(value?.ToString(), out var mode)) return;
        UpdatePref(p => p.SetMode(mode));
    }

    /// <summary>
    /// Any mode other than Balanced or Cautious gets the no-approval note.
    /// </summary>
    internal static string ModeNote(CodingPermissionMode mode) => mode switch
    {
        CodingPermissionMode.Balanced => "Reads and file edits in the workspace run; commands, git commit/push, sends, deletions and computer/browser control wait for your approval.",
        CodingPermissionMode.Cautious => "Every action with a side effect waits for your approval; reads run.",
        _ => "Your request authorizes the tools it needs; nothing waits for approval.",
    };

    private static RenderFragment RuleList(IReadOnlyList<string> rules) => builder =>
    {
        // Each rule takes three sequence numbers (element, text, trailing space); with two rules
        // they are 0,1,2 and 3,4,5.
        if (rules.Count == 0) { builder.AddContent(0, "none"); return; }
        var seq = 0;
        foreach (var rule in rules)
        {
            builder.OpenElement(seq++, "code"); builder.AddContent(seq++, rule); builder.CloseElement();
            builder.AddContent(seq++, " ");
        }
    };

    /// <summary>
    /// Builds a throwaway lane just to reuse its IsNative check on the trimmed provider; a blank
    /// provider is never native.
    /// </summary>
    private static bool IsNativeProvider(string? provider) => !string.IsNullOrWhiteSpace(provider)
        && new CodingLane("x", provider.Trim(), "m").IsNative;
    private AppPreferences Prefs => State.Preferences.Current;
    /// <summary>
    /// Any unrecognized store id, including empty, is shown as "no OS keystore".
    /// </summary>
    private string KeyStoreLabel => State.KeyStore.ProviderId switch
    {
        "dpapi" => "Windows (DPAPI, this user)",
        "keychain" => "macOS Keychain (this device)",
        _ => "no OS keystore",
    };

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the loads, so changes raised while they run still trigger a refresh.
        State.Changed += OnChanged;
        LoadLanes();
        LoadDefaultModel();
        await LoadDefaultFavoritesAsync();
        await SourcesChangedAsync();
        // Seed after lanes load so model choices are persisted selections, not their placeholders.
        LoadDefaultModel();
        // The synchronous loaders run on a worker thread so they do not block rendering.
        await Task.Run(LoadRuntimeSettings);
        await Task.Run(LoadSelfImprovement);
        await LoadRepositoryRulesAsync();
        // The model list is fetched only when a default lane is saved.
        if (!string.IsNullOrEmpty(_defaultModelLane)) await RefreshDefaultModelsAsync();
        await RefreshMcpServersAsync();
        await RefreshReturnDestinationAsync();
        await RefreshKeysAsync();
        await RefreshSecretsAsync();
        await RefreshModelHistoryAsync();
        await LoadGoalStorageAsync();
    }

    /// <summary>
    /// InvokeAsync moves the refresh onto the component's dispatcher; Changed may be raised from
    /// other threads.
    /// </summary>
    private void OnChanged() => InvokeAsync(RefreshOnChangeAsync);

    /// <summary>
    /// 0 means idle, 1 a refresh is running, 2 running with another change pending.
    /// </summary>
    private int _refreshState;

    private async Task RefreshOnChangeAsync()
    {
        // A refresh already running is told to repeat by moving the state to 2; this call then
        // returns.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0) { Interlocked.Exchange(ref _refreshState, 2); return; }
        try
        {
            // Trace: change A sets 0→1 and runs a pass; change B during it sets 2; the loop
            // condition sees 2 and repeats, the next pass resets to 1, and the condition then
            // swaps 1→0 and exits. On an exception the failure is logged and the state is reset to
            // 0, so a later change can start again.
            do
            {
                // Reset to 1 before each pass so changes arriving during it set 2 again.
                Interlocked.Exchange(ref _refreshState, 1);
                await RefreshReturnDestinationAsync();
                await RefreshKeysAsync();
                await LoadDefaultFavoritesAsync();
                StateHasChanged();
                // While a turn runs, passes are spaced a second apart to throttle repeated Changed
                // events.
                if (State.AnyTurnRunning) await Task.Delay(1000);
            }
            while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception ex) { DesktopHost.LogToFile("Settings refresh failed: " + ex.Message); Interlocked.Exchange(ref _refreshState, 0); }
    }

    private async Task CheckCliStatusesAsync()
    {
        // Ignored while any CLI operation is busy.
        if (_cliBusy) return;
        _cliBusy = true;
        _cliChecking = true;
        _cliProgress = "Checking installed subscription CLIs…";
        StateHasChanged();
        try
        {
            var statuses = await State.GetSubscriptionCliStatusesAsync();
            // Entries are replaced wholesale, keyed by provider name; on failure the old entries
            // stay.
            _cliEntries.Clear();
            foreach (var s in statuses) _cliEntries[s.Descriptor.ProviderName] = s;
            _cliProgress = null;
        }
        catch (Exception ex)
        {
            Show("Could not check subscription CLIs: " + ex.Message, error: true);
        }
        finally
        {
            _cliChecking = false;
            _cliBusy = false;
            StateHasChanged();
        }
    }

    private async Task InstallSubscriptionCliAsync(SubscriptionCliLaneDescriptor cli)
    {
        if (_cliBusy) return;
        _cliBusy = true;
        _installingCliProvider = cli.ProviderName;
        _cliProgress = $"Installing {cli.DisplayName} ({cli.NpmPackage})…";
        StateHasChanged();
        try
        {
            // Blank output lines are dropped; each line is applied through InvokeAsync so the UI
            // updates on the renderer.
            var progress = new Progress<string>(line =>
            {
                if (string.IsNullOrWhiteSpace(line)) return;
                _ = InvokeAsync(() => { _cliProgress = line; StateHasChanged(); });
            });
            var outcome = await State.InstallSubscriptionCliAsync(cli.ProviderName, progress);
            // Status is recorded whether or not the install succeeded.
            _cliEntries[cli.ProviderName] = new SubscriptionCliEntry(cli, outcome.Status);
            _cliProgress = null;
            if (!outcome.Succeeded)
            {
                Show(outcome.ErrorSummary ?? "Could not install " + cli.DisplayName + ".", error: true);
            }
            else
            {
                // Sources are reread after success so the newly usable lane shows up.
                await SourcesChangedAsync();
                Show(outcome.NeedsLogin
                    ? $"Installed {cli.DisplayName}. Click Sign in or run `{cli.LoginCommandHint}` to authenticate."
                    : cli.DisplayName + " is installed and ready (" + cli.NativeLaneName + ").", error: false);
            }
        }
        catch (Exception ex)
        {
            Show("Could not install " + cli.DisplayName + ": " + ex.Message, error: true);
        }
        finally
        {
            _installingCliProvider = null;
            _cliBusy = false;
            StateHasChanged();
        }
    }

    private async Task StartSubscriptionCliLoginAsync(SubscriptionCliLaneDescriptor cli)
    {
        if (_cliBusy) return;
        _cliBusy = true;
        try
        {
            var launched = await State.StartSubscriptionCliLoginAsync(cli.ProviderName);
            // The error flag is the inverse of launched.
            Show(launched
                ? "Started sign-in for " + cli.DisplayName + ". Finish in your browser or terminal, then click Check status."
                : "Could not launch sign-in automatically. Run `" + cli.LoginCommandHint + "` in a terminal.", error: !launched);
        }
        catch (Exception ex)
        {
            Show("Could not launch sign-in for " + cli.DisplayName + ": " + ex.Message, error: true);
        }
        finally
        {
            _cliBusy = false;
            StateHasChanged();
        }
    }

    private async Task SourcesChangedAsync()
    {
        // Only enabled sources become lanes, each built from the source's name, provider and
        // model.
        _sourceLanes = await Task.Run(() => new ModelSourcesStore(State.Paths).ReadOrEmpty(out _).Sources
            .Where(s => s.Enabled).Select(s => new CodingLane(s.Name, s.Provider, s.Model)).ToArray());
        LoadLanes();
        // The standalone catalog is built only without a workspace, because AvailableLanes uses
        // the workspace's lanes when one exists; if it fails, previous catalog lanes stay and a
        // status message is set.
        if (State.Workspace is null)
        {
            try
            {
                _catalogLanes = await Task.Run(async () =>
                {
                    await using var catalog = State.CreateModelSelectionCatalog();
                    await catalog.RefreshAsync();
                    return catalog.Lanes.ToArray();
                });
            }
            catch
            {
                _defaultModelStatus = "Available models could not be checked. Refresh to try again.";
            }
        }
        await RefreshKeysAsync();
    }

    /// <summary>
    /// Workspace lanes take priority; otherwise the first lane per name is kept, so for duplicate
    /// names catalog beats user and user beats source, with case-sensitive comparison.
    /// </summary>
    private IEnumerable<CodingLane> AvailableLanes() => State.Workspace?.Lanes
        ?? _catalogLanes.Concat(_userLanes).Concat(_sourceLanes).DistinctBy(l => l.Name).ToArray();

    private void LoadDefaultModel()
    {
        var p = Prefs;
        _defaultLaneBaseline = p.DefaultLane;
        _defaultModelBaseline = p.DefaultModel;
        // Keep any saved lane visible even when its local service is down and its models could not be listed.
        _defaultModelLane = p.DefaultLane ?? "";
        // Without a saved model the lane's own model is used: a saved lane "x" with no model and
        // lane x using model "m" gives "m"; otherwise empty.
        _defaultModel = Prefs.DefaultModel ?? AvailableLanes().FirstOrDefault(l => l.Name.Equals(_defaultModelLane, StringComparison.OrdinalIgnoreCase))?.Model ?? "";
        // Lists stay empty until RefreshDefaultModelsAsync loads them.
        _defaultModels = [];
        _defaultModelDetails = [];
    }

    private async Task DefaultModelLaneChangedAsync(ChangeEventArgs e)
    {
        _defaultModelLane = e.Value?.ToString() ?? "";
        var selected = AvailableLanes().FirstOrDefault(l => l.Name.Equals(_defaultModelLane, StringComparison.OrdinalIgnoreCase));
        // Picking a lane resets the draft model to that lane's default.
        _defaultModel = selected?.Model ?? "";
        _defaultModels = [];
        _defaultModelDetails = [];
        var generation = ++_defaultModelGeneration;
        _defaultModelStatus = null;
        _defaultModelsLoading = false;
        // For an unknown lane the lists stay cleared and no loading indicator is shown.
        if (selected is null) return;
        var workspace = State.Workspace;
        _defaultModelsLoading = true;
        try
        {
            var result = await Task.Run(async () =>
            {
                // With a workspace a scoped CodingModelCatalog is used and disposed with the
                // scope; otherwise a standalone catalog is disposed by await using.
                if (workspace is not null)
                    using (var scope = workspace.Services.CreateScope())
                        return await scope.ServiceProvider.GetRequiredService<CodingModelCatalog>().GetCatalogAsync(selected);
                await using var catalog = State.CreateModelSelectionCatalog();
                return await catalog.GetModelsAsync(selected);
            });
            if (generation == _defaultModelGeneration)
            {
                _defaultModels = result.Models;
                _defaultModelDetails = result.Details;
                // An unavailable reason takes priority over the source label.
                _defaultModelStatus = result.UnavailableReason ?? result.Source;
            }
        }
        catch (Exception ex)
        {
            if (generation == _defaultModelGeneration)
                _defaultModelStatus = ex is OperationCanceledException
                    ? "Model lookup timed out. Refresh to retry or enter a custom model ID."
                    : ex.Message;
        }
        finally
        {
            // Only the newest lookup clears loading, so an older completion cannot hide the
            // indicator of a newer one.
            if (generation == _defaultModelGeneration) _defaultModelsLoading = false;
        }
    }

    private async Task RefreshDefaultModelsAsync()
    {
        // DefaultModelLaneChangedAsync overwrites _defaultModel before its first await, so
        // restoring it right after the call, and before awaiting, keeps the user's model while the
        // list loads.
        var model = _defaultModel;
        var refresh = DefaultModelLaneChangedAsync(new() { Value = _defaultModelLane });
        _defaultModel = model;
        await refresh;
    }

    private async Task SaveDefaultModelAsync()
    {
        try
        {
            // An empty lane means clearing the defaults, so validation applies only when a lane is
            // chosen.
            if (!string.IsNullOrEmpty(_defaultModelLane))
            {
                if (!AvailableLanes().Any(l => l.Name.Equals(_defaultModelLane, StringComparison.OrdinalIgnoreCase)))
                { Show("Choose an available model route.", true); return; }
                if (string.IsNullOrWhiteSpace(_defaultModel)) { Show("Choose a model first.", true); return; }
            }
            // With no lane, both lane and model are saved as null.
            var lane = string.IsNullOrEmpty(_defaultModelLane) ? null : _defaultModelLane;
            var model = lane is null ? null : _defaultModel.Trim();
            var baselineLane = _defaultLaneBaseline;
            var baselineModel = _defaultModelBaseline;
            await Task.Run(() => State.Preferences.Update(p =>
            {
                // Inside the update: with baseline (A,m1), stored (B,m2) and draft (A,m3), both
                // tests are true and the save throws; if the stored values already equal the
                // draft, it proceeds.
                if ((p.DefaultLane != baselineLane || p.DefaultModel != baselineModel)
                    && (p.DefaultLane != lane || p.DefaultModel != model))
                    throw new InvalidOperationException("Defaults changed. Reload defaults before saving; your draft has been preserved.");
                p.DefaultLane = lane;
                p.DefaultModel = model;
            }));
            // The baseline advances only after a successful write.
            _defaultLaneBaseline = lane;
            _defaultModelBaseline = model;
            Show("Default model saved for new sessions.", error: false);
        }
        catch (Exception e) { Show("Could not save the default model: " + e.Message, true); }
    }

    /// <summary>
    /// A blank search shows every secret; otherwise the trimmed term is matched case-insensitively
    /// against name, kind, site and username hint, skipping null fields.
    /// </summary>
    private IEnumerable<SecretEntry> FilteredSecrets() => _secrets.Where(s =>
        string.IsNullOrWhiteSpace(_credentialSearch)
        || new[] { s.Name, s.Kind, s.Site, s.UsernameHint }.Any(value => value?.Contains(_credentialSearch.Trim(), StringComparison.OrdinalIgnoreCase) == true));

    private async Task OpenCredentialsAsync()
    {
        // Secrets are refreshed first so the dialog opens on the current list.
        await RefreshSecretsAsync();
        await JS.InvokeVoidAsync("milevan.openDialog", _credentialsDialog);
    }
    private Task CloseCredentialsAsync() => JS.InvokeVoidAsync("milevan.closeDialog", _credentialsDialog).AsTask();
    private void ClearCredentialSearch() => _credentialSearch = "";
    /// <summary>Opens Chrome at a blank tab and explains the one-time setting to enable.</summary>
    private void OpenChromeSetup()
    {
        try { PersonalChromeConnection.OpenSetup(); }
        catch (Exception ex) { Show("Could not open Chrome: " + ex.Message, error: true); }
    }

    /// <summary>Attaches to the user's Chrome with the saved settings and reports whether it worked.</summary>
    private async Task TestChromeAsync()
    {
        // Ignores clicks while a test is already connecting.
        if (_connectingChrome) return;
        _connectingChrome = true;
        _chromeStatus = "Connecting… check Chrome for its Allow connection prompt.";
        try
        {
            // Uses the in-memory computer options, so a test can succeed before they are saved;
            // the session is disposed when the method leaves the block.
            await using var browser = new ChromeComputerSession(
                Microsoft.Extensions.Options.Options.Create(_computer!), null);
            // Listing tabs serves as the connection check; any exception's message becomes the
            // status.
            var tabs = await browser.ListAsync();
            _chromeStatus = $"Connected to Chrome ({tabs.Count} open tabs). Save computer settings to use this connection for tasks.";
        }
        catch (Exception ex) { _chromeStatus = ex.Message; }
        finally { _connectingChrome = false; }
    }
}
