/*
 * Builds a read-only snapshot of what setup exists: installed native CLIs, providers with a stored
 * API key, enabled model sources and the number of configured routes, plus the projected starting
 * model, lane, location and refusal-fallback state. ReadAsync checks for CLIs and keys first, then
 * on a worker thread reads the sources document and the user lane settings. It uses a live Ollama
 * source only when the document was read without failure. ProjectFallback then reduces the handoff
 * setting, read failure, local preference, observed state and saved choice to one fallback value,
 * testing them in a fixed order.
 */
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Services;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Observed setup facts, independent of the graphical framework. Reading them never spends a
/// model call.
/// </summary>
public sealed record SetupStatus(
    IReadOnlyList<string> Clis,
    IReadOnlyList<string> KeyProviders,
    IReadOnlyList<string> Sources,
    int ConfiguredRoutes)
{
    /// <summary>Provider names checked for a stored API key.</summary>
    public static IReadOnlyList<string> ApiKeyProviders { get; } =
        ["OpenAI", "Claude", "Gemini", "OpenRouter", "DeepSeek", "Grok", "HuggingFace", "Venice"];
    /// <summary>
    /// Shared value used both as the default for Fallback and by ProjectFallback, so every "not
    /// configured" result carries the same message.
    /// </summary>
    private static CodingRefusalFallback LocalFallbackNotConfigured { get; } = new(
        CodingRefusalFallbackState.NotConfigured,
        "There is no abliterated Ollama fallback recorded in local setup.");

    /// <summary>
    /// True when any one of the four inputs is nonzero; for example, no CLIs and no keys but one
    /// enabled source still counts.
    /// </summary>
    public bool HasStartingConfiguration => Clis.Count > 0 || KeyProviders.Count > 0 ||
                                            Sources.Count > 0 || ConfiguredRoutes > 0;

    /// <summary>Chosen starting model, or null to keep the engine's automatic choice.</summary>
    public string? StartingModel { get; init; }

    /// <summary>Chosen starting <em>lane</em> (a configured provider name or CLI product), or
    /// null to keep the automatic choice.</summary>
    public string? StartingProvider { get; init; }

    /// <summary>Origin and transport of the projected primary route.</summary>
    public CodingModelLocation? StartingLocation { get; init; }

    /// <summary>
    /// Whether a local Ollama model is saved for use when a request is declined.
    /// </summary>
    public bool HasSavedFallbackChoice { get; init; }

    /// <summary>
    /// The projected refusal-fallback state for the current setup.
    /// </summary>
    public CodingRefusalFallback Fallback { get; init; } = LocalFallbackNotConfigured;

    /// <summary>
    /// Reads the setup projection. When the sources document cannot be read, or no live source
    /// is given, the lanes come from the user settings.
    /// </summary>
    public static async Task<SetupStatus> ReadAsync(
        MileVanDataPaths paths, UserSettingsFile settings,
        Func<string, Task<bool>> hasApiKey,
        Func<string, bool>? cliInstalled = null,
        CancellationToken ct = default,
        AppPreferences? preferences = null,
        OllamaCodingLaneSource? live = null)
    {
        cliInstalled ??= CodingLaneDiscovery.IsCliInstalled;

        // Only the native CLI products are detected.
        var clis = await Task.Run(() =>
            CodingLaneDiscovery.NativeCliProviders
                .Where(cliInstalled).Select(CliName).ToArray(), ct).ConfigureAwait(false);

        var keys = new List<string>();
        // Keys are checked one provider at a time in the fixed ApiKeyProviders order, so
        // KeyProviders keeps that order, and cancellation is checked before each call.
        foreach (var provider in ApiKeyProviders)
        {
            ct.ThrowIfCancellationRequested();
            if (await hasApiKey(provider).ConfigureAwait(false)) keys.Add(provider);
        }

        return await Task.Run(() =>
        {
            var document = new ModelSourcesStore(paths).ReadOrEmpty(out var readFailure);
            var options = settings.ReadLanes();
            // Preferences, when given, override the settings value for each field separately;
            // DefaultModel has no fallback to settings and stays null without preferences.
            var handOff = preferences?.HandOffOnRefusal ?? options.HandOffOnRefusal;
            var startingLane = preferences?.DefaultLane ?? options.DefaultLane;
            var defaultModel = preferences?.DefaultModel;
            var savedChoice = (document.LocalModels ?? [])
                .Any(model => model is { UseOnDecline: true, Behavior: LocalModelBehavior.Ollama });
            // A live source is ignored when the document failed to read, so the lanes then come
            // from settings and the observed fallback is Unchecked.
            var source = readFailure is null ? live : null;
            var (lanes, observed) = source is not null
                ? source.ReadRouteOptions(startingLane, defaultModel, handOff, document)
                : (CodingLaneSet.From(options), CodingRefusalFallback.Unchecked);
            var selectedLane = lanes.Find(startingLane);
            var configuredModel = document.Sources.FirstOrDefault(
                source => source.Enabled && string.Equals(source.Name, startingLane,
                    StringComparison.OrdinalIgnoreCase));
            // Model precedence runs from the explicit default model, to the selected lane's model,
            // to the model of the first enabled source whose name matches the starting lane
            // ignoring case.
            var model = defaultModel ?? selectedLane?.Model ?? configuredModel?.Model;
            // The lane's own location is kept only when its model exactly equals the chosen one;
            // for example, a preferred model "x" with lane model "y" falls through to the source
            // endpoint, or to BuiltIn when no source matched.
            var location = selectedLane is not null &&
                string.Equals(selectedLane.Model, model, StringComparison.Ordinal)
                ? selectedLane.ModelLocation
                : configuredModel is not null
                    ? CodingModelLocations.ReviewedEndpoint(configuredModel.Provider,
                        configuredModel.Endpoint)
                    : CodingModelLocation.BuiltIn;
            // Only enabled source names are listed, while ConfiguredRoutes counts the settings
            // lanes whatever the document holds.
            return new SetupStatus(clis, keys,
                document.Sources.Where(s => s.Enabled).Select(s => s.Name).ToArray(),
                options.Lanes.Count)
            {
                StartingModel = string.IsNullOrWhiteSpace(model) ? null : model,
                StartingProvider = configuredModel?.Name ?? selectedLane?.SelectionLabel ?? startingLane,
                StartingLocation = location,
                Fallback = ProjectFallback(
                    lanes, document, handOff, observed, savedChoice, readFailure is not null),
                HasSavedFallbackChoice = savedChoice
            };
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The checks run in priority order, and the first one that applies decides the result.
    /// </summary>
    private static CodingRefusalFallback ProjectFallback(
        CodingLaneSet lanes, ModelSourcesDocument document,
        bool handOff, CodingRefusalFallback observed, bool saved, bool settingsUnavailable)
    {
        // WhenOff gives a non-null result when handoff is off for these lanes, and that result
        // outranks every later check.
        if (CodingRefusalFallback.WhenOff(lanes, handOff) is { } off) return off;
        if (settingsUnavailable) return new CodingRefusalFallback(
            CodingRefusalFallbackState.Unavailable,
            "Local model settings could not be read.");
        if (!document.PreferLocalModelsOnDecline) return new CodingRefusalFallback(
            CodingRefusalFallbackState.NotPreferred,
            "The local-model preference is off. Model handoff follows the configured lane order.");
        if (observed.State == CodingRefusalFallbackState.NotConfigured)
            return LocalFallbackNotConfigured;
        // Any observed state other than NotConfigured or Reachable is passed through unchanged.
        if (observed.State != CodingRefusalFallbackState.Reachable) return observed;
        // A saved choice is reported as Unchecked even when the observed state is Reachable.
        if (saved) return new CodingRefusalFallback(CodingRefusalFallbackState.Unchecked,
            "A fallback choice is saved. Check the installed model to confirm its availability.");
        // With no saved choice, a reachable fallback counts only if an enabled source of kind
        // "Ollama" exists; otherwise it is reported as not configured.
        var hasEnabledDraftSource = document.Sources.Any(
            source => source is { Kind: "Ollama", Enabled: true });
        return hasEnabledDraftSource ? observed : LocalFallbackNotConfigured;
    }

    /// <summary>
    /// Provider ids without a listed display name are returned unchanged.
    /// </summary>
    private static string CliName(string provider) => provider switch
    {
        "ClaudeCode" => "Claude Code",
        "CodexCli" => "Codex",
        "GeminiCli" => "Gemini CLI",
        "GrokCli" => "Grok Build CLI",
        _ => provider
    };
}
