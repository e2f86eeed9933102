/*
 * Manages user-defined Actions and subscription CLI setup for the app state. InitializeActions
 * builds the action store, script host, runner and authoring service and subscribes to their
 * change events. Runs and authoring requests fill any missing session id, repository root, working
 * root, lane and model from the active session before handing off to the thread pool.
 * InitializeActions must run before RegisterActionsInWorkspace or any Action method, because the
 * four Action properties are null until it assigns them. The CLI installer is found in the order
 * override, workspace service, then a cached fallback.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MileVan.Hosting;
using MileVan.Hosting.Actions;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Improvement;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Observability;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Tools.BackgroundShell;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Services;
using SydeTor.RemoteControl;
using SydeTor.Secrets;
using SydeTor.Services.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MileVan.App.Services;

public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    /// <summary>
    /// Set only by RegisterSessionActionHost, so each new registration replaces the previous
    /// session id and callback.
    /// </summary>
    private Func<string, Task<bool>>? _openProjectCommandsCallback;
    private string? _activeSessionId;
    private SubscriptionCliInstaller? _fallbackCliInstaller;
    private readonly string _editorDiscoveryDirectory;
    private readonly NativeDesktopReadOwner _desktopReads;
    private readonly ConversationRunAdmission _runAdmission;
    /// <summary>
    /// Volatile because the desktop lease gate may read it on a thread other than the one that sets
    /// it.
    /// </summary>
    private volatile bool _disposing;
    private int _settingsCheckQueued;
    private readonly ServiceProvider _secretServices;
    private readonly Task _learningWorkspaceTask;
    private readonly KeyStoreBrokerServer _vaultBroker;
    private BackgroundShellManager? _activityShells;
    private readonly GoalMailboxServer _goalMailboxServer;
    private readonly Task _goalMailboxStart;
    private readonly Task _emailWatchTask;
    private readonly Task _scheduledRecovery;
    private readonly CodingGoalHostLifetime _goalHostLifetime;
    private readonly DesktopGoalMaintenance _goalMaintenance;
    private readonly OllamaDownloadCoordinator _ollamaDownloads;
    private int _applyingGoalRepair;
    private RelaunchStatus _goalRepairActivationStatus;
    private ICodingGoalProgressReader? _goalProgressReader;
    private long _setupRevision;
    private WorkspaceHost? _lastSetupWorkspace;
    private readonly TaskWorkspaceService _taskWorkspaces;

    internal static AppState? Instance { get; private set; }

    public FileCodingActionStore ActionStore { get; private set; } = null!;
    public CodingActionScriptHost ActionScriptHost { get; private set; } = null!;
    public CodingActionRunner ActionRunner { get; private set; } = null!;
    public CodingActionAuthoringService ActionAuthoring { get; private set; } = null!;

    /// <summary>
    /// Records this session as the fallback used by RunActionAsync and AuthorActionAsync when they
    /// get no session id, and returns a registration object for the caller to hold.
    /// </summary>
    public IDisposable RegisterSessionActionHost(string sessionId, Func<string, Task<bool>> openProjectCommands)
    {
        _activeSessionId = sessionId;
        _openProjectCommandsCallback = openProjectCommands;

        return new SessionActionHostRegistration(this, sessionId, openProjectCommands);
    }

    public string? PendingActionPrompt { get; private set; }

    /// <summary>Returns the prompt an Action queued for the active session and clears it.</summary>
    public string? ConsumePendingActionPrompt()
    {
        // Reads and clears the prompt, so a queued prompt is handed out once and a second call
        // returns null.
        var set = PendingActionPrompt;
        PendingActionPrompt = null;
        return set;
    }

    public void QueueActionPrompt(string prompt) => PendingActionPrompt = prompt;

    /// <summary>
    /// A null root falls back to the app's current RepositoryRoot.
    /// </summary>
    public Task<IReadOnlyList<CodingActionResolved>> ListActionsAsync(string? repositoryRoot = null, CancellationToken ct = default) =>
        ActionStore.ListAsync(repositoryRoot ?? RepositoryRoot, ct);

    public async Task<CodingActionRunResult> RunActionAsync(
        CodingActionResolved action,
        string? sessionId = null,
        string? workingRoot = null,
        string? sessionLane = null,
        string? sessionModel = null,
        IReadOnlyDictionary<string, string>? arguments = null,
        bool bypassApproval = false,
        CancellationToken ct = default)
    {
        // Each value prefers the explicit argument, then the session entry, then a default. For
        // example, with no workingRoot and a session entry without WorkingRoot, the working root
        // becomes the session's repository root, or RepositoryRoot.
        var effectiveSessionId = sessionId ?? _activeSessionId;
        var sessionEntry = string.IsNullOrWhiteSpace(effectiveSessionId) ? null : await Sessions.ObserveAsync(effectiveSessionId, ct).ConfigureAwait(false);
        var repoRoot = sessionEntry?.RepositoryRoot ?? RepositoryRoot;
        var effectiveWorkingRoot = workingRoot ?? sessionEntry?.WorkingRoot ?? repoRoot;
        var lane = sessionLane ?? sessionEntry?.LaneName;
        var model = sessionModel;
        // The model stays null when no model is passed and the session has no saved choice for the
        // lane. Unlike authoring, no preference default is applied here.
        if (string.IsNullOrWhiteSpace(model) && sessionEntry is not null && !string.IsNullOrEmpty(lane) && sessionEntry.ModelChoices.TryGetValue(lane, out var entryModel))
            model = entryModel;

        // Task.Run starts the runner on the thread pool instead of the caller's context, and the
        // same token cancels both the scheduling and the run.
        return await Task.Run(() => ActionRunner.RunAsync(new CodingActionRunRequest
        {
            ActionId = action.Id,
            Scope = action.Scope,
            RepositoryRoot = repoRoot,
            WorkingRoot = effectiveWorkingRoot,
            SessionId = effectiveSessionId,
            SessionLane = lane,
            SessionModel = model,
            Arguments = arguments,
            BypassRepoApproval = bypassApproval
        }, ct), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Registers the instances AppState already holds, so workspace services and AppState share one
    /// store, host, runner and authoring service.
    /// </summary>
    private void RegisterActionsInWorkspace(IServiceCollection services)
    {
        services.AddSingleton<ICodingActionStore>(ActionStore);
        services.AddSingleton(ActionScriptHost);
        services.AddSingleton(ActionRunner);
        services.AddSingleton(ActionAuthoring);
    }

    public void NotifyActionsMayHaveChangedOnDisk() => OnActionsChanged();

    public async Task<CodingActionAuthoringResult> AuthorActionAsync(
        string prompt,
        string? sessionId = null,
        string? sessionLane = null,
        string? sessionModel = null,
        CancellationToken ct = default)
    {
        // Authoring needs a workspace for the LLM callback's services, so when none is open the
        // chat workspace directory is created and opened first.
        if (Workspace is null) { await Task.Run(() => Directory.CreateDirectory(Paths.ChatWorkspaceDirectory), ct).ConfigureAwait(false); await OpenWorkspaceAsync(Paths.ChatWorkspaceDirectory, ct).ConfigureAwait(false); }
        var effectiveSessionId = sessionId ?? _activeSessionId;
        var sessionEntry = string.IsNullOrWhiteSpace(effectiveSessionId) ? null : await Sessions.ObserveAsync(effectiveSessionId, ct).ConfigureAwait(false);
        // Lane and model both fall back to the user's preferences, so authoring always gets a
        // value whenever the preferences hold one.
        var lane = sessionLane ?? sessionEntry?.LaneName ?? Preferences.Current.DefaultLane;
        var model = sessionModel;
        if (string.IsNullOrWhiteSpace(model) && sessionEntry is not null && !string.IsNullOrEmpty(lane) && sessionEntry.ModelChoices.TryGetValue(lane, out var entryModel))
            model = entryModel;
        if (string.IsNullOrWhiteSpace(model)) model = Preferences.Current.DefaultModel;
        // Without an open project the request carries a null root rather than RepositoryRoot.
        var repoRoot = HasProject ? RepositoryRoot : null;

        return await Task.Run(() => ActionAuthoring.AuthorAsync(
            new CodingActionAuthoringRequest(prompt, repoRoot, lane, model), ct), ct).ConfigureAwait(false);
    }

    private void OnActionsChanged() => ActionsChanged?.Invoke();

    public event Action? ActionsChanged;
    public event Action<CodingActionRunProgress>? ActionRunProgressChanged;

    private void InitializeActions(ICredentialStore credentialStore)
    {
        ActionStore = new FileCodingActionStore(Paths);
        ActionScriptHost = new CodingActionScriptHost();
        // The lambdas defer reading _activityShells and Workspace until an Action needs them, so
        // later assignments and workspace reloads are picked up.
        var backgroundStarter = new MileVanActionBackgroundStarter(() => _activityShells!);
        var llmCallback = new MileVanActionLlmCallback(() => Workspace?.Services);
        var builtInHandler = new DesktopBuiltInActionHandler(this);
        ActionRunner = new CodingActionRunner(ActionStore, ActionScriptHost,
            () => credentialStore, () => llmCallback, () => backgroundStarter, () => builtInHandler);
        ActionAuthoring = new CodingActionAuthoringService(ActionStore, ActionScriptHost, () => llmCallback);
        // Store changes and run transitions both end in ActionsChanged.
        ActionStore.Changed += OnActionsChanged;
        ActionRunner.RunChanged += OnActionRunChanged;
    }

    private void OnActionRunChanged(CodingActionRunProgress progress)
    {
        // Every progress report is forwarded, even one that repeats the last status.
        ActionRunProgressChanged?.Invoke(progress);
        // only a real status transition refreshes the Actions set; a settled run's tracking entry is dropped
        if (_lastRunStatus.TryGetValue(progress.RunId, out var last) && last == progress.Status) return;
        // Active runs keep their last status. A settled run is removed, so the tracking map does
        // not grow with finished runs.
        if (progress.IsActive)
            _lastRunStatus[progress.RunId] = progress.Status;
        else
            _lastRunStatus.TryRemove(progress.RunId, out _);
        ActionsChanged?.Invoke();
    }

    /// <summary>Builds the chat prompt that hands a failed Action run (with the tail of its output) to the agent.</summary>
    public static string BuildFailureHandoffPrompt(CodingActionRunProgress run)
    {
        // Only the last 4000 characters are kept. A 10,000-character output becomes "…" plus a
        // newline followed by its final 4000 characters, and blank output becomes an empty string.
        var output = string.IsNullOrWhiteSpace(run.Output)
            ? ""
            : run.Output.Length > 4000 ? "…\n" + run.Output[^4000..] : run.Output;
        // A null error is reported as "Unknown error", and the scope name is lowercased.
        return $"The Action \"{run.ActionName}\" (`{run.ActionId}`, {run.Scope.ToString().ToLowerInvariant()} scope) failed.\nError: {run.Error ?? "Unknown error"}\n\nOutput:\n```\n{output.Trim()}\n```\n\nPlease inspect what failed, fix the issue (or resolve the conflict/error), and let me know if we should also update the `{run.ActionId}` action so it handles this cleanly next time.";
    }

    /// <summary>
    /// The gate returns a refusal reason, or null to allow the lease. Closing is checked first,
    /// then running agent work, then whether computer access is enabled in settings.
    /// </summary>
    public IDesktopAutomation CreateAuthorizationTestDesktop() =>
        _desktopReads.CreateLease(() =>
            _disposing ? "The app is closing."
            : AnyTurnRunning ? "Wait for active agent work to finish."
            : UserSettings.ReadCodingSection<CodingComputerOptions>("Computer").Enabled ? null
            : "Enable computer access in Settings first.");

    public string EmailNotificationError { get; private set; } = string.Empty;

    internal SubscriptionCliInstaller? SubscriptionCliInstallerOverride { get; set; }

    /// <summary>
    /// The fallback installer is built once from the secret services' logger factory with default
    /// provider options, then cached in _fallbackCliInstaller.
    /// </summary>
    private SubscriptionCliInstaller ResolveCliInstaller() =>
        SubscriptionCliInstallerOverride
        ?? Workspace?.Services.GetService<SubscriptionCliInstaller>()
        ?? (_fallbackCliInstaller ??= new SubscriptionCliInstaller(new SubscriptionCliSetupService(_secretServices.GetRequiredService<ILoggerFactory>().CreateLogger<SubscriptionCliSetupService>(), Options.Create(new SubscriptionCliProviderOptions()))));

    public Task<IReadOnlyList<SubscriptionCliEntry>> GetSubscriptionCliStatusesAsync(CancellationToken ct = default) =>
        Task.Run(() => ResolveCliInstaller().GetStatusesAsync(ct), ct);

    public async Task<SubscriptionCliInstallOutcome> InstallSubscriptionCliAsync(string nameOrAlias, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // A failed outcome is returned without side effects. On success, setup listeners are
        // notified and an open workspace is reloaded so it can see the new CLI.
        var outcome = await Task.Run(() => ResolveCliInstaller().EnsureInstalledAsync(nameOrAlias, progress, ct), ct).ConfigureAwait(false);
        if (outcome.Succeeded)
        {
            NotifySetupChanged();
            if (Workspace is not null) await ReloadWorkspaceAsync(ct).ConfigureAwait(false);
        }
        return outcome;
    }

    /// <summary>Starts a subscription CLI's own interactive sign-in.</summary>
    public Task<bool> StartSubscriptionCliLoginAsync(string nameOrAlias, CancellationToken ct = default) =>
        Task.Run(() => ResolveCliInstaller().StartLoginAsync(nameOrAlias, ct), ct);
}
