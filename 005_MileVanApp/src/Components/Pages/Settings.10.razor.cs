/*
 * Backs the settings page: it loads saved preferences, model routes, runtime limits, verification
 * checks, attachment limits, computer options and permission rules, lets the user edit drafts of
 * them, and writes each section back. Most saves refuse to run while a turn is active, set _busy,
 * write on the thread pool, then reload the workspace if one is open, reporting the outcome
 * through Show. OnInitializedAsync subscribes to State.Changed and loads everything in a fixed
 * order before the first refreshes. Model catalog lookups share a generation counter so that only
 * the newest lookup updates the page.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.Extensions.Options;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Mcp;
using SydeTor.Coding;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.Secrets;
using SydeTor.Skills;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.App.Components.Pages;

[Route("/settings")]
public partial class Settings : ComponentBase, IDisposable
{
    private UserSettingsFile? _settingsFile;
    /// <summary>
    /// Created on first use and then reused, so State.Paths must be set before any read or write
    /// goes through it.
    /// </summary>
    private UserSettingsFile SettingsFile => _settingsFile ??= new UserSettingsFile(State.Paths);

    private bool _braveConfigured;
    private ElementReference _credentialsDialog;
    private string? _defaultModelStatus;
    private bool _defaultModelsLoading;
    /// <summary>
    /// Bumped on every lane change; a catalog lookup applies its result only if the counter still
    /// matches. Choosing lane A (generation 1) and then lane B (generation 2) means A's late result
    /// is dropped.
    /// </summary>
    private int _defaultModelGeneration;
    /// <summary>
    /// The saved lane and model as last loaded or saved. SaveDefaultModelAsync compares against
    /// them to detect a change made elsewhere.
    /// </summary>
    private string? _defaultLaneBaseline;
    private string? _defaultModelBaseline;
    private string? _chromeStatus;
    private bool _connectingChrome;
    private string? _modelHistoryError;
    private bool _busy;
    private string? _message;
    private bool _messageIsError;
    private string? _returnSessionId;
    /// <summary>
    /// Held in megabytes for editing; converted from bytes on load and back to bytes on save.
    /// </summary>
    private decimal _attachmentFileMb;
    private decimal _attachmentTotalMb;
    private int _attachmentCount;
    private int _attachmentText;
    /// <summary>
    /// Zero means no timeout; SaveRuntimeAsync turns it into an infinite TimeSpan.
    /// </summary>
    private int _limitMinutes;
    private int _limitTools;
    private long _limitTokens;
    private int _limitIterations;
    private bool _allowCodexApps;
    private bool _allowClaudeAi;
    private bool _mcpTrusted;
    private bool _mcpRequired;
    private string? _selfImprovementDetected;

    // --- Permissions -------------------------------------------------------------
    private const string NativeApprovalNote = "Native lanes (Claude Code, Codex, Gemini CLI agents) run "
        + "their own tools without Lanverel Code's prompts and rules, so while the mode asks or deny "
        + "rules exist they are skipped and the next non-native lane runs instead.";

    /// <summary>
    /// True when the policy built from the current mode and the merged user and repository rules
    /// restricts actions. The page uses it with NativeApprovalNote to show that native lanes are
    /// skipped.
    /// </summary>
    private bool NativeOff
        => CodingPermissionPolicy.From(Prefs.Mode,
            RepositoryPermissionRules.Merge(_permissionRules, _repositoryRules)).Restricts;

    private RepositoryPermissionInspection? _repositoryRules;
    private string? _repositoryRulesError;
    private async Task LoadRepositoryRulesAsync()
    {
        // Clears the inspection when no workspace is open.
        if (State.Workspace is not { } workspace) { _repositoryRules = null; return; }
        // Services and root are copied into locals before the work moves to the thread pool, so
        // the background call keeps using this workspace even if State.Workspace changes
        // meanwhile.
        var services = workspace.Services;
        var root = workspace.RepositoryRoot;
        try
        {
            // Runs the inspection off the render thread; its result replaces any earlier
            // inspection.
            _repositoryRules = await Task.Run(() => MileVanPermissions.InspectRepositoryAsync(services, root));
        }
        catch (Exception)
        {
            // A malformed repository settings file must never take the rest of the settings page down.
            _repositoryRules = null;
        }
    }

    /// <summary>
    /// Returns without doing anything when no workspace is open or no approval store is registered.
    /// Approving needs the inspected Sha256; with allow set and no hash, nothing is written and
    /// only the reload runs.
    /// </summary>
    private async Task DecideRepositoryRulesAsync(RepositoryPermissionInspection rules, bool allow)
    {
        if (State.Workspace is not { } workspace
            || workspace.Services.GetService<ICodingRepositorySettingsApprovalStore>() is not { } approvals) return;
        _busy = true;
        try
        {
            var root = workspace.RepositoryRoot;
            if (allow && rules.Sha256 is { } sha) await Task.Run(() => approvals.ApproveAsync(root, sha));
            else if (!allow) await Task.Run(() => approvals.RevokeAsync(root));
            // Reloads so the page shows the approval state that was just stored.
            await LoadRepositoryRulesAsync();
        }
        catch (Exception failure) { _repositoryRulesError = "Could not save the decision: " + failure.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// A null value falls back to "system".
    /// </summary>
    private void SetTheme(ChangeEventArgs e) => UpdatePref(p => p.Theme = e.Value?.ToString() ?? "system");

    // --- Permissions -------------------------------------------------------------
    private void SetMode(object? value)
    {
        // A value that does not parse leaves the mode unchanged.
        if (!CodingPermissionPolicy.TryParse(value?.ToString(), out var mode)) return;
        UpdatePref(p => p.SetMode(mode));
    }

    /// <summary>
    /// Balanced and Strict have their own texts; every other mode gets the last text.
    /// </summary>
    internal static string ModeNote(CodingPermissionMode mode) => mode switch
    {
        CodingPermissionMode.Balanced =>
            "Reads and file edits in the workspace run; commands, git commit/push, sends, deletions "
            + "and computer/browser control wait for your approval.",
        CodingPermissionMode.Strict =>
            "Every action with a side effect waits for your approval; reads run.",
        _ => "Your request authorizes the tools it needs; nothing waits for approval."
    };

    /// <summary>
    /// Each rule takes three sequence numbers: the code element, its text and the trailing space.
    /// Two rules use 0 through 5. An empty list renders the word "none".
    /// </summary>
    private static RenderFragment RuleList(IReadOnlyList<string> rules) => builder =>
    {
        if (rules.Count == 0) { builder.AddContent(0, "none"); return; }
        var index = 0;
        foreach (var rule in rules)
        {
            builder.OpenElement(index++, "code");
            builder.AddContent(index++, rule);
            builder.CloseElement();
            builder.AddContent(index++, " ");
        }
    };

    /// <summary>
    /// Blank providers are never native. Otherwise it builds a lane with a fixed name and model
    /// only to read IsNative for the trimmed provider.
    /// </summary>
    private static bool IsNativeProvider(string? provider)
        => !string.IsNullOrWhiteSpace(provider) && new CodingLane("x", provider.Trim(), "m").IsNative;

    private AppPreferences Prefs => State.Preferences.Current;

    /// <summary>
    /// Any provider id other than the two listed shows "no OS keystore".
    /// </summary>
    private string KeyStoreLabel => State.KeyStore.ProviderId switch
    {
        "dpapi" => "Windows (DPAPI, this user)",
        "keychain" => "macOS Keychain (this device)",
        _ => "no OS keystore"
    };

    /// <summary>
    /// The handler is attached first, so changes during loading also trigger refreshes. Lanes and
    /// the default model load before the model sources, and the catalog refresh runs only when a
    /// default lane is saved.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        LoadLanes();
        LoadDefaultModel();
        await SourcesChangedAsync();
        await Task.Run(LoadRuntimeSettings);
        await Task.Run(LoadSelfImprovement);
        await LoadRepositoryRulesAsync();
        if (!string.IsNullOrEmpty(_defaultModelLane)) await RefreshDefaultModelsAsync();
        await RefreshMcpServersAsync();
        await RefreshReturnDestinationAsync();
        await RefreshKeysAsync();
        await RefreshSecretsAsync();
        await RefreshModelHistoryAsync();
    }

    /// <summary>
    /// The event may be raised off the renderer's thread, so InvokeAsync moves the refresh and
    /// rerender onto the component's dispatcher.
    /// </summary>
    private void OnChanged()
        => InvokeAsync(async () => { await RefreshReturnDestinationAsync(); await RefreshKeysAsync(); StateHasChanged(); });

    /// <summary>
    /// Reads the model sources file on the thread pool. Only enabled sources become lanes; the lane
    /// list and keys are then reloaded.
    /// </summary>
    private async Task SourcesChangedAsync()
    {
        var sources = await Task.Run(() =>
            new ModelSourcesStore(State.Paths).Read().Sources);
        _sourceLanes = sources.Where(s => s.Enabled)
            .Select(s => new CodingLane(s.Name, s.Provider, s.Model)).ToArray();
        LoadLanes();
        await RefreshKeysAsync();
    }

    /// <summary>
    /// An open workspace supplies its own lanes. Otherwise lanes from the settings file come first,
    /// then source lanes, and DistinctBy keeps the first lane of each exactly matching name.
    /// </summary>
    private IEnumerable<CodingLane> AvailableLanes()
        => State.Workspace?.Lanes
           ?? SettingsFile.ReadLanes().Lanes.Concat(_sourceLanes).DistinctBy(l => l.Name).ToArray();

    /// <summary>
    /// Records the baselines. The model comes from the saved default, else from the model of the
    /// lane with that name (matched ignoring case), else an empty string.
    /// </summary>
    private void LoadDefaultModel()
    {
        var saved = Prefs;
        _defaultLaneBaseline = saved.DefaultLane;
        _defaultModelBaseline = saved.DefaultModel;
        _defaultModelLane = saved.DefaultLane ?? "";
        _defaultModel = Prefs.DefaultModel
            ?? AvailableLanes().FirstOrDefault(l => l.Name.Equals(_defaultModelLane, StringComparison.OrdinalIgnoreCase))?.Model
            ?? "";
        _defaultModels = [];
        _defaultModelDetails = [];
    }

    /// <summary>
    /// Resets the model to the selected lane's configured model and clears the catalog before any
    /// lookup. When the lane is unknown or no workspace is open, it stops there with loading off.
    /// </summary>
    private async Task DefaultModelLaneChangedAsync(ChangeEventArgs e)
    {
        _defaultModelLane = e.Value?.ToString() ?? "";
        var selected = AvailableLanes().FirstOrDefault(
            l => l.Name.Equals(_defaultModelLane, StringComparison.OrdinalIgnoreCase));
        _defaultModel = selected?.Model ?? "";
        _defaultModels = [];
        _defaultModelDetails = [];
        var generation = ++_defaultModelGeneration;
        _defaultModelStatus = null;
        _defaultModelsLoading = false;
        if (selected is null || State.Workspace is not { } workspace) return;
        _defaultModelsLoading = true;
        try
        {
            var catalog = await Task.Run(async () =>
            {
                // Each lookup gets its own DI scope, released when the lookup ends.
                using var scope = workspace.Services.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<CodingModelCatalog>()
                    .GetCatalogAsync(selected);
            });
            // Only the newest lookup writes the models, details and source label.
            if (generation == _defaultModelGeneration)
            {
                _defaultModels = catalog.Models;
                _defaultModelDetails = catalog.Details;
                _defaultModelStatus = catalog.Source;
            }
        }
        catch (Exception failure)
        {
            // A cancellation is reported as a timeout; other failures show their message.
            if (generation == _defaultModelGeneration)
                _defaultModelStatus = failure is OperationCanceledException
                    ? "Model lookup timed out. Refresh to retry or enter a custom model ID."
                    : failure.Message;
        }
        finally { if (generation == _defaultModelGeneration) _defaultModelsLoading = false; }
    }

    /// <summary>
    /// DefaultModelLaneChangedAsync overwrites _defaultModel before its first await. Restoring the
    /// captured value right after the call keeps the user's model while the catalog reloads.
    /// </summary>
    private async Task RefreshDefaultModelsAsync()
    {
        var model = _defaultModel;
        var refresh = DefaultModelLaneChangedAsync(new ChangeEventArgs { Value = _defaultModelLane });
        _defaultModel = model;
        await refresh;
    }

    private async Task SaveDefaultModelAsync()
    {
        try
        {
            // A chosen lane must exist among the available lanes and needs a non-blank model. An
            // empty lane skips both checks and clears the default.
            if (!string.IsNullOrEmpty(_defaultModelLane))
            {
                if (!AvailableLanes().Any(l => l.Name.Equals(_defaultModelLane, StringComparison.OrdinalIgnoreCase)))
                { Show("Choose an available model route.", true); return; }
                if (string.IsNullOrWhiteSpace(_defaultModel)) { Show("Choose a model first.", true); return; }
            }
            // With no lane, both lane and model are stored as null.
            var lane = string.IsNullOrEmpty(_defaultModelLane) ? null : _defaultModelLane;
            var model = lane is null ? null : _defaultModel.Trim();
            var baselineLane = _defaultLaneBaseline;
            var baselineModel = _defaultModelBaseline;
            await Task.Run(() => State.Preferences.Update(p =>
            {
                // Throws only if the stored values moved away from the baseline and also differ
                // from the draft. With baseline (A, m1), stored (B, m2) and draft (A, m3), it
                // throws; if the stored values already equal the draft, the write goes ahead.
                if ((p.DefaultLane != baselineLane || p.DefaultModel != baselineModel)
                    && (p.DefaultLane != lane || p.DefaultModel != model))
                    throw new InvalidOperationException("Defaults changed. Reload defaults before saving; your draft has been preserved.");
                p.DefaultLane = lane; p.DefaultModel = model;
            }));
            // The baselines move only after a successful write, so a rejected save can be retried
            // against the same baseline.
            _defaultLaneBaseline = lane;
            _defaultModelBaseline = model;
            Show("Default model saved for new sessions.", false);
        }
        catch (Exception ex) { Show($"Could not save the default model: {ex.Message}", true); }
    }

    // --- Credentials and connected services --------------------------------------
    private IEnumerable<SecretEntry> FilteredSecrets()
        => _secrets.Where(s => string.IsNullOrWhiteSpace(_credentialSearch)
            || new[] { s.Name, s.Kind, s.Site, s.UsernameHint }
                   .Any(value => value?.Contains(_credentialSearch.Trim(), StringComparison.OrdinalIgnoreCase) == true));

    /// <summary>
    /// Secrets are refreshed before the dialog opens so it lists current entries.
    /// </summary>
    private async Task OpenCredentialsAsync()
    {
        await RefreshSecretsAsync();
        await JS.InvokeVoidAsync("milevan.openDialog", _credentialsDialog);
    }

    private Task CloseCredentialsAsync()
        => JS.InvokeVoidAsync("milevan.closeDialog", _credentialsDialog).AsTask();

    private void ClearCredentialSearch() => _credentialSearch = "";

    private void OpenChromeSetup()
    {
        // A failure to open Chrome becomes an error message instead of an exception.
        try { PersonalChromeConnection.OpenSetup(); }
        catch (Exception failure) { Show($"Could not open Chrome: {failure.Message}", true); }
    }

    private async Task TestChromeAsync()
    {
        // Ignores repeated clicks while a connection attempt is running.
        if (_connectingChrome) return;
        _connectingChrome = true;
        _chromeStatus = "Connecting… check Chrome for its Allow connection prompt.";
        try
        {
            // Uses the current, possibly unsaved _computer options. The session is disposed after
            // listing tabs, so nothing stays connected.
            await using var browser = new ChromeComputerSession(Microsoft.Extensions.Options.Options.Create(_computer));
            var tabs = await browser.ListAsync();
            _chromeStatus = $"Connected to Chrome ({tabs.Count} open tabs). Save computer settings to use this connection for tasks.";
        }
        catch (Exception failure) { _chromeStatus = failure.Message; }
        finally { _connectingChrome = false; }
    }

    // --- Runtime settings: limits, attachments, verification ---------------------
    private void LoadRuntimeSettings()
    {
        // A zero or negative timeout loads as 0 minutes, and Timeout.InfiniteTimeSpan is negative.
        // A positive timeout rounds up: 90 seconds becomes 2 minutes.
        var limits = SettingsFile.ReadCodingSection<CodingExecutionLimits>("ExecutionLimits");
        _limitMinutes = limits.Timeout > TimeSpan.Zero ? (int)Math.Ceiling(limits.Timeout.TotalMinutes) : 0;
        _limitTools = limits.MaxToolCalls;
        _limitTokens = limits.MaxCumulativeTokens;
        _limitIterations = limits.MaxIterations;

        var acceptance = SettingsFile.ReadCodingSection<CodingAcceptanceOptions>("Acceptance");
        _repairAttempts = acceptance.MaxRepairAttempts;
        // Arguments are joined one per line for editing; SaveRuntimeAsync splits them back.
        _checks = acceptance.Commands.Select(c => new CheckRow
        {
            Name = c.Name,
            FileName = c.FileName,
            Arguments = string.Join('\n', c.Arguments),
            WorkingDirectory = c.WorkingDirectory,
            TimeoutSeconds = c.TimeoutSeconds,
            ExpectedExitCode = c.ExpectedExitCode,
            RequiredOutput = c.RequiredOutput
        }).ToList();

        var attachments = SettingsFile.ReadCodingSection<CodingAttachmentOptions>("AttachmentLimits");
        // Bytes become decimal megabytes; 5,242,880 bytes shows as 5.
        _attachmentFileMb = (decimal)attachments.MaxFileBytes / (1024 * 1024);
        _attachmentTotalMb = (decimal)attachments.MaxTotalBytes / (1024 * 1024);
        _attachmentCount = attachments.MaxFiles;
        _attachmentText = attachments.MaxTextCharacters;

        _computer = SettingsFile.ReadCodingSection<CodingComputerOptions>("Computer");
        _fallbackDiscovery = SettingsFile.ReadCodingSection<CodingFallbackDiscoveryOptions>("FallbackDiscovery");
        _discoveryProviders = string.Join(", ", _fallbackDiscovery.Providers);
        _discoveryNamespaces = string.Join(", ", _fallbackDiscovery.PreferredModelNamespaces);
        // An empty profile directory gets a path under the app root. It is kept only in the draft
        // until the computer settings are saved.
        if (string.IsNullOrWhiteSpace(_computer.BrowserProfileDirectory))
            _computer.BrowserProfileDirectory = Path.Combine(State.Paths.RootDirectory, "browser", "chrome");
        _allowCodexApps = SettingsFile.ReadAllowCodexAppConnectors();
        _allowClaudeAi = SettingsFile.ReadAllowClaudeAiConnectors();
        _permissionRules = SettingsFile.ReadPermissionRules();
    }

    /// <summary>
    /// Refuses while any turn is running, writes the flag, updates the field, then reloads the
    /// workspace.
    /// </summary>
    private async Task SetAllowClaudeAiAsync(bool allow)
    {
        if (State.AnyTurnRunning) { Show("Stop active work before changing what Claude Code can reach.", true); return; }
        _busy = true;
        try
        {
            await Task.Run(() => SettingsFile.WriteAllowClaudeAiConnectors(allow));
            _allowClaudeAi = allow;
            // With no workspace open there is nothing to reload, so the save counts as fully
            // applied.
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(!reloaded ? "Saved, but the repository failed to reload."
                : allow ? "Claude Code can now also use the connectors linked on your claude.ai account."
                : "claude.ai connectors are off for Claude Code runs.", !reloaded);
        }
        catch (Exception failure) { Show($"Could not save the setting: {failure.Message}", true); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Follows the same write-then-reload sequence as SetAllowClaudeAiAsync, for the Codex
    /// connector flag.
    /// </summary>
    private async Task SetAllowCodexAppsAsync(bool allow)
    {
        if (State.AnyTurnRunning) { Show("Stop active work before changing what Codex can reach.", true); return; }
        _busy = true;
        try
        {
            await Task.Run(() => SettingsFile.WriteAllowCodexAppConnectors(allow));
            _allowCodexApps = allow;
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(!reloaded ? "Saved, but the repository failed to reload."
                : allow ? "Codex can now also use your Codex app connectors. Additional MCP servers from your Codex configuration can still load."
                : "Codex app connectors are off. Additional MCP servers from your Codex configuration can still load.", !reloaded);
        }
        catch (Exception failure) { Show($"Could not save the setting: {failure.Message}", true); }
        finally { _busy = false; }
    }

    private async Task SaveAttachmentsAsync()
    {
        if (State.AnyTurnRunning) { Show("Finish or stop active work before changing attachment limits.", true); return; }
        _busy = true;
        try
        {
            // Megabytes become bytes and the cast drops any fraction; 1.5 MB becomes 1,572,864
            // bytes.
            var limits = new CodingAttachmentOptions
            {
                MaxFileBytes = (long)(_attachmentFileMb * 1024 * 1024),
                MaxTotalBytes = (long)(_attachmentTotalMb * 1024 * 1024),
                MaxFiles = _attachmentCount,
                MaxTextCharacters = _attachmentText
            };
            // Validation runs before the write, so any exception it throws lands in the catch with
            // nothing written.
            limits.Validate();
            await Task.Run(() => SettingsFile.WriteCodingSection("AttachmentLimits", limits));
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(reloaded ? "Attachment settings saved." : "Attachment settings saved, but the repository failed to reload.", !reloaded);
        }
        catch (Exception failure) { Show($"Could not save attachment settings: {failure.Message}", true); }
        finally { _busy = false; }
    }

    private async Task SaveComputerAsync()
    {
        if (State.AnyTurnRunning) { Show("Finish active work before changing computer settings.", true); return; }
        // Validate a normalized draft.
        var draft = System.Text.Json.JsonSerializer.Deserialize<CodingComputerOptions>(
            System.Text.Json.JsonSerializer.Serialize(_computer))!;
        // A non-blank endpoint must be an absolute URI with a loopback host and an http, https, ws
        // or wss scheme. A blank endpoint is allowed. The check runs before _busy is set.
        if (!string.IsNullOrWhiteSpace(draft.ChromeCdpEndpoint)
            && (!Uri.TryCreate(draft.ChromeCdpEndpoint, UriKind.Absolute, out var chrome)
                || !chrome.IsLoopback || chrome.Scheme is not ("http" or "https" or "ws" or "wss")))
        { Show("The Chrome connection must be a loopback address.", true); return; }
        _busy = true;
        try
        {
            await Task.Run(() => SettingsFile.WriteCodingSection("Computer", draft));
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(reloaded ? "Computer settings saved." : "Saved, but the repository failed to reload.", !reloaded);
        }
        catch (Exception failure) { Show($"Could not save computer settings: {failure.Message}", true); }
        finally { _busy = false; }
    }

    private async Task SaveRuntimeAsync()
    {
        if (State.AnyTurnRunning) { Show("Stop active work before changing runtime settings.", true); return; }
        // Rejects negative minutes, tool calls or tokens, and repair attempts outside 0 to 10.
        if (_limitMinutes < 0 || _limitTools < 0 || _limitTokens < 0 || _repairAttempts is < 0 or > 10)
        { Show("Limits must be zero or positive; repair attempts must be between zero and ten.", true); return; }
        // Every check needs a non-blank name and executable before anything is written.
        if (_checks.Any(c => string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrWhiteSpace(c.FileName)))
        { Show("Every verification check needs a name and an executable.", true); return; }
        _busy = true;
        try
        {
            var limits = new CodingExecutionLimits
            {
                Timeout = _limitMinutes == 0 ? System.Threading.Timeout.InfiniteTimeSpan : TimeSpan.FromMinutes(_limitMinutes),
                MaxToolCalls = _limitTools,
                MaxCumulativeTokens = _limitTokens,
                MaxIterations = _limitIterations
            };
            var acceptance = new CodingAcceptanceOptions
            {
                MaxRepairAttempts = _repairAttempts,
                Commands = _checks.Select(c => new CodingAcceptanceCommand
                {
                    Name = c.Name.Trim(),
                    FileName = c.FileName.Trim(),
                    Arguments = [.. c.Arguments.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)],
                    RequiredOutput = string.IsNullOrEmpty(c.RequiredOutput) ? null : c.RequiredOutput,
                    WorkingDirectory = c.WorkingDirectory,
                    TimeoutSeconds = c.TimeoutSeconds,
                    ExpectedExitCode = c.ExpectedExitCode
                }).ToList()
            };
            // Limits and acceptance checks are written together in one call.
            await Task.Run(() => SettingsFile.WriteWorkSettings(limits, acceptance));
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(reloaded ? "Work settings saved." : "Settings saved, but the repository failed to reload.", !reloaded);
        }
        catch (Exception failure) { Show("Could not save runtime settings: " + failure.Message, true); }
        finally { _busy = false; }
    }

    // --- External MCP servers ----------------------------------------------------
    private bool _mcpHttp => string.Equals(_mcpTransport, "http", StringComparison.Ordinal);

    /// <summary>
    /// A new file object is made on each access from the current State.Paths.
    /// </summary>
    private ExternalMcpServersFile McpFile => new(State.Paths);

}
