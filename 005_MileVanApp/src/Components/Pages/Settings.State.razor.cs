/*
 * Holds the Settings page state: form inputs and loaded lists for credentials, provider lanes, the
 * default model, external MCP servers, checks, computer use and self-improvement. Saving a
 * credential validates the name and value, stores it through State.SecretIntake, clears the
 * inputs, reloads the list and reports the result through Show, with _busy set for the duration.
 * Adopting the session model reads the session named by _returnSessionId and resolves its lane and
 * model. It then fills the default-model fields and calls SaveDefaultModelAsync, so those fields
 * must be set before that save runs.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MileVan.App.Components.Chat;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Mcp;
using MileVan.Hosting.Goals;
using SydeTor.Secrets;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.App.Components.Pages;

public partial class Settings : ComponentBase, IDisposable
{
    private static readonly string[] AdvancedIds =
        ["local-models", "work", "computer", "attachments", "search", "fallback", "extensions", "improvement", "data"];

    /// <summary>
    /// Provider names in a fixed order: native entries first, then the CLI-backed ones, then hosted
    /// APIs, and last the local runtimes Ollama and LMStudio.
    /// </summary>
    private static readonly string[] KnownProviders =
    [
        "ClaudeCodeNative", "CodexNative", "GeminiCliNative", "GrokBuildNative",
        "ClaudeCode", "CodexCli", "GeminiCli", "GrokCli",
        "OpenAI", "Claude", "Gemini", "OpenRouter", "DeepSeek", "Grok", "HuggingFace", "Venice",
        "Ollama", "LMStudio",
    ];

    private IReadOnlyList<ModelFavorite> _defaultFavorites = [];
    private string _settingsSearch = "";

    private CodingPermissionRules _permissionRules = new();
    private readonly Dictionary<string, string> _keyInputs = new();
    private readonly Dictionary<string, bool> _keyStatus = new();
    /// <summary>
    /// Keyed case-insensitively, so "claudecode" and "ClaudeCode" reach the same entry. _keyInputs
    /// and _keyStatus use the default ordinal comparer instead.
    /// </summary>
    private readonly Dictionary<string, SubscriptionCliEntry> _cliEntries = new(StringComparer.OrdinalIgnoreCase);
    private static readonly IReadOnlyList<string> SettingExamples =
    [
        "Use dark mode",
        "Ask before risky actions",
        "Make my current model the default",
        "Show the model's reasoning",
    ];
    private string _braveKeyInput = "";
    private List<LaneRow> _lanes = [];
    private List<SecretEntry> _secrets = [];
    private string _credentialSearch = "";
    private string _defaultModelLane = "";
    private string _defaultModel = "";
    private IReadOnlyList<string> _defaultModels = [];
    private IReadOnlyList<LlmCatalogModel> _defaultModelDetails = [];
    private string _laneDefault = "";
    private int _maxLanes = 3;
    private bool _handOff = true;

    private CodingFallbackDiscoveryOptions _fallbackDiscovery = new();
    private string _discoveryProviders = "";
    private string _discoveryNamespaces = "";

    private IReadOnlyList<ModelResponseSummary> _modelHistory = [];

    private string _secretName = "";
    private string _secretValue = "";
    private string _secretSite = "";
    private string _secretUsername = "";
    private int _repairAttempts = 1;

    private CodingComputerOptions _computer = new();

    private List<CheckRow> _checks = [];

    private IReadOnlyList<CodingLane> _sourceLanes = [];

    private IReadOnlyList<CodingLane> _catalogLanes = [];
    private IReadOnlyList<CodingLane> _userLanes = [];

    // The external Model Context Protocol servers the tool catalog gathers.
    private List<ExternalMcpServer> _mcpServers = [];
    private List<string> _mcpProblems = [];
    private string _mcpTransport = "stdio";
    private string _mcpUrl = "";
    private string _mcpBearer = "";
    private string _mcpName = "";
    private string _mcpCommand = "";
    private string _mcpArguments = "";
    private string _mcpEnvironment = "";

    private IReadOnlyList<GoalCompactionRun> _compactionJournal = [];

    private SelfImprovementOptions _selfImprovement = new();
    private int _selfImprovementIdleMinutes = 10;

    private async Task SaveSecretAsync()
    {
        // TryNormalize both checks the input and yields the canonical name. The stored name and
        // the one shown in the messages is this normalized form, not the raw text.
        if (!SecretNames.TryNormalize(_secretName, out var name))
        {
            Show("Give the credential a name (letters, digits, dots, dashes).", true);
            return;
        }
        // Only an empty value is rejected here. A whitespace-only value passes and is stored
        // untrimmed, unlike the site and username.
        if (string.IsNullOrEmpty(_secretValue))
        {
            Show("Paste the value to store.", true);
            return;
        }

        _busy = true;
        try
        {
            // The kind "password" is sent only when a site or a username is given. For example,
            // site "mail" with a blank username gives "password", while both blank leaves the kind
            // null.
            var kind = string.IsNullOrWhiteSpace(_secretSite) && string.IsNullOrWhiteSpace(_secretUsername)
                ? null
                : "password";
            await State.SecretIntake.StoreAsync(
                name,
                _secretValue,
                kind,
                string.IsNullOrWhiteSpace(_secretSite) ? null : _secretSite.Trim(),
                string.IsNullOrWhiteSpace(_secretUsername) ? null : _secretUsername.Trim(),
                default);
            // The inputs are cleared only after a successful store, so a failed save keeps what
            // the user typed for another try.
            _secretName = _secretValue = _secretSite = _secretUsername = "";
            await RefreshSecretsAsync();
            Show($"Saved {name}. The agent can use it as {SecretReference.Placeholder(name)}.", false);
        }
        catch (Exception error)
        {
            Show("Could not save the credential: " + error.Message, true);
        }
        finally
        {
            // The validation returns come before _busy is set, so only a store attempt raises the
            // flag, and this finally always lowers it again.
            _busy = false;
        }
    }

    private async Task UseSessionModelAsDefaultAsync()
    {
        // Without a return session there is nothing to copy, so the method returns without any
        // message.
        if (_returnSessionId is null)
            return;

        var session = await State.Sessions.GetAsync(_returnSessionId, default);
        // The session's explicit selection route takes precedence over its lane name. A null
        // session leaves lane null and ends at the check below.
        var lane = session?.Selection?.Route ?? session?.LaneName;
        // The model is resolved in three steps: the explicit selection model, then the session's
        // choice for that lane, then the model of the matching available lane. For example, with
        // no selection, LaneName "fast" and ModelChoices["fast"] = "m2", the result is lane "fast"
        // and model "m2".
        var model = session?.Selection?.Model
            ?? (lane is null ? null : session?.ModelChoices.GetValueOrDefault(lane))
            ?? AvailableLanes().FirstOrDefault(l => l.Name == lane)?.Model;

        if (lane is null || string.IsNullOrWhiteSpace(model))
        {
            Show("Select a provider and model in the session first.", true);
            return;
        }

        // Both fields are set before the save, because SaveDefaultModelAsync is called with no
        // arguments.
        _defaultModelLane = lane;
        _defaultModel = model;
        await SaveDefaultModelAsync();
    }

    private sealed class LaneRow
    {
        public string? Description { get; set; }
        public string Name { get; set; } = "";
        public string Provider { get; set; } = "";
        public string Model { get; set; } = "";
    }

    private sealed class CheckRow
    {
        public string? WorkingDirectory { get; set; }
        public int ExpectedExitCode { get; set; }
        public string? RequiredOutput { get; set; }
        public CodingTestReportKind? ReportKind { get; set; }
        public string Name { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Arguments { get; set; } = "";
        /// <summary>
        /// A new check row times out after 300 seconds and, through the int default, expects exit
        /// code 0.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 300;
    }
}
