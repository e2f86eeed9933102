/*
 * Provides the host-side pieces for brokered model selection. A settings store keeps the selection
 * policy as JSON under a file lock. A session coordinator reads that policy and each session's
 * selection state, asks a selector for a model before a turn, and writes the result back through
 * revision-checked updates. The revision that PrepareAsync returns must be passed to ObserveAsync
 * and MarkFailedAsync, which do nothing when it is null or stale. A post-configure hook seeds
 * default coding lanes only when configuration supplies none.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Conversation;
using SydeTor.Agent.Execution;
using SydeTor.Agent.Mcp;
using SydeTor.Agent.Planning;
using SydeTor.Agent.Shell;
using SydeTor.Agent.Skills;
using SydeTor.Agent.Tools;
using SydeTor.Coding;
using SydeTor.Coding.Context;
using SydeTor.Coding.Diagnostics;
using SydeTor.Coding.Execution;
using SydeTor.Coding.Files;
using SydeTor.Coding.Git;
using SydeTor.Coding.Resolution;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Spectre;
using SydeTor.Coding.Verification;
using SydeTor.Cortex;
using SydeTor.Cortex.Json;
using SydeTor.Cortex.Ledger;
using SydeTor.Coding.Cortex;
using SydeTor.Coding.Edit;
using SydeTor.Secrets;
using SydeTor.Skills;
using SydeTor.Skills.Execution;
using SydeTor.Skills.Sources;
using SydeTor.Abstractions.Embeddings;
using MileVan.Llm;
using MileVan.Llm.Adapters;
using MileVan.Llm.Resolution;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Decisions;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Providers.AnthropicClaude;
using SydeTor.LlmRouting.Providers.Gemini;
using SydeTor.LlmRouting.Providers.OpenAi;
using SydeTor.LlmRouting.Providers.OpenRouter;
using SydeTor.LlmRouting.Providers.OpenAiCompatible;
using SydeTor.LlmRouting.Providers.Venice;

namespace MileVan.Hosting;

/// Outcome of driving one conversation turn to completion.
public sealed class TurnResult
{
    public bool Completed { get; set; }
    public bool Cancelled { get; set; }
    public string? Error { get; set; }
    public string? FinalText { get; set; }
    public int ToolCalls { get; set; }
    public bool WorkspaceChanged { get; set; }
    /// <summary>
    /// Get-only and starts empty, so callers add the lanes they used instead of assigning a new
    /// list.
    /// </summary>
    public List<string> LanesUsed { get; } = [];
}

/// Persisted policy for brokered model selection. The revision guards against
/// concurrent edits. The candidate set is validated before save.
public sealed record DecisionSelectionSettings
{
    /// <summary>
    /// SaveAsync rejects a save unless this equals the stored revision, and it writes the stored
    /// revision plus one, so callers must send back the revision they read.
    /// </summary>
    public long Revision { get; init; }
    public bool Enabled { get; init; }
    public DecisionConnection Connection { get; init; } = new();
    public IReadOnlyList<ModelDecisionCandidate> Candidates { get; init; } = [];
}

/// <summary>
/// Reads and writes decision-selection.json under the data root, using web JSON defaults
/// (camelCase, case-insensitive names) with indented output.
/// </summary>
public sealed class DecisionSettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string path;
    public DecisionSettingsStore(MileVanDataPaths paths) => path = Path.Combine(paths.RootDirectory, "decision-selection.json");

    /// <summary>
    /// A missing file gives default settings: revision 0, disabled, no candidates. A file that
    /// deserializes to null throws. Reads do not take the lease.
    /// </summary>
    public async Task<DecisionSelectionSettings> ReadAsync(CancellationToken ct = default)
        => File.Exists(path) ? JsonSerializer.Deserialize<DecisionSelectionSettings>(await File.ReadAllTextAsync(path, ct), Json) ?? throw new InvalidDataException("Decision settings are invalid.") : new();

    public async Task SaveAsync(DecisionSelectionSettings settings, CancellationToken ct = default)
    {
        // The lease is held across the read, the revision check and the write, and is released
        // when the method returns or throws.
        using var lease = await LeaseAsync(ct);
        var current = await ReadAsync(ct);
        // Example: a caller read revision 3, another save has since stored 4, so this save throws
        // and the caller must reload.
        if (current.Revision != settings.Revision) throw new InvalidOperationException("Decision settings changed. Reload before saving.");
        if (settings.Enabled)
        {
            var count = settings.Candidates.Count;
            // Checked only when enabled, so disabled settings save with any candidate list. Ids
            // are compared ordinally, so two candidates with Id "a" fail.
            if (count is < 2 or > 26
                || settings.Candidates.Any(c => string.IsNullOrWhiteSpace(c.Route) || string.IsNullOrWhiteSpace(c.Model) || string.IsNullOrWhiteSpace(c.Description))
                || settings.Candidates.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != settings.Candidates.Count)
                throw new InvalidOperationException("Provide 2 to 26 distinct model choices, each with a route, model and description.");
        }
        // Writes a temporary file first, then moves it over the target, so the settings file is
        // replaced by complete content. The GUID keeps temporary names from colliding.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(settings with { Revision = current.Revision + 1 }, Json), ct);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Takes an exclusive handle on a sidecar .lock file, retrying every 25 ms on IOException for
    /// up to 10 seconds. After that, the IOException propagates. The lock file is left in place
    /// after release.
    /// </summary>
    private async Task<FileStream> LeaseAsync(CancellationToken ct)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(25, ct); }
        }
    }
}

/// <summary>
/// Resolves decision credentials by name from the secret vault.
/// </summary>
public sealed class VaultDecisionCredentials(ISecretVault vault) : IDecisionCredentials
{
    public Task<string> ResolveAsync(string name, CancellationToken ct) => vault.GetValueAsync(name, ct);
}

/// <summary>
/// A null Revision means the session has no selection state to track. A null Notice means there is
/// nothing to show the user.
/// </summary>
public sealed record PreparedModelSelection(string Lane, string Model, long? Revision, string? Notice);

/// Coordinates brokered model selection for a conversation session: assessment
/// before a turn, recording the lane that answered, and flagging failures for
/// reassessment. Observed lanes never overwrite user-selected or pinned choices.
public sealed class DecisionSessionCoordinator(DecisionSettingsStore settings,
    WorkspaceSessionCatalog sessions, ModelDecisionSelector selector, FileConversationJobStore? jobs = null)
{
    public async Task<PreparedModelSelection> PrepareAsync(string id, string text, string lane, string model,
        IReadOnlyList<CodingLane> lanes, bool continuation, CancellationToken ct)
    {
        // A session without selection state gets it restored from the legacy job record's active
        // lane and model. Load is synchronous, so it runs through Task.Run.
        var session = await sessions.GetAsync(id, ct).ConfigureAwait(false);
        if (session is not null && session.Selection is null)
        {
            var legacy = jobs is null ? null : await Task.Run(() => jobs.Load(id), ct).ConfigureAwait(false);
            session = await sessions.RestoreLegacySelectionAsync(id, legacy?.ActiveLane, legacy?.ActiveModel, ct)
                .ConfigureAwait(false) ?? throw new InvalidOperationException("The session was deleted before model selection completed.");
        }
        var state = session?.Selection;
        // Without a session or selection state, the caller's lane and model pass through, and the
        // null revision turns later ObserveAsync and MarkFailedAsync calls into no-ops.
        if (state is null) return new(lane, model, null, null);

        var policy = await settings.ReadAsync(ct).ConfigureAwait(false);
        string? notice = null;
        // Assessment runs only when the policy is enabled, the turn is not a continuation, and the
        // policy says this state needs it.
        if (policy.Enabled && !continuation && ModelSelectionPolicy.ShouldAssess(state))
        {
            ModelDecisionCandidate? choice = null;
            try
            {
                // Only candidates whose Route names a configured lane, compared
                // case-insensitively, are offered.
                var eligible = policy.Candidates.Where(c => lanes.Any(l => l.Name.Equals(c.Route, StringComparison.OrdinalIgnoreCase))).ToArray();
                // An initial assessment sends the raw request. Any other assessment prefixes the
                // reason and the current route and model.
                var task = state.Reassessment == ModelReassessment.Initial ? text
                    : $"Reassessment reason: {state.Reassessment}. Current model: {state.Route}/{state.Model}.\nCurrent user request:\n{text}";
                choice = await selector.SelectAsync(policy.Connection, task, eligible, ct).ConfigureAwait(false);
                notice = $"Automatic selection: {choice.Route} / {choice.Model}.";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { notice = "Decision selection is unavailable. Continuing with the current model."; }
            // The boolean result is ignored, and the session is re-read to see which write
            // actually landed.
            await sessions.TrySetSelectionAsync(id, state.Revision,
                ModelSelectionPolicy.Assessed(state, choice), ct).ConfigureAwait(false);
            var updated = await sessions.GetAsync(id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The session was deleted before model selection completed.");
            // The notice is dropped unless the stored revision is exactly one past the one read
            // and the user has not chosen a model.
            if (updated.Selection?.Revision != state.Revision + 1 || updated.Selection.UserSelected)
                notice = null;
            state = updated.Selection;
        }
        // Null route or model in the state falls back to the caller's lane and model.
        return new(state.Route ?? lane, state.Model ?? model, state.Revision, notice);
    }

    /// <summary>
    /// Records the lane that actually answered. It returns revision + 1 after a successful write so
    /// callers can chain later calls, and null otherwise.
    /// </summary>
    public async Task<long?> ObserveAsync(string id, long? revision, CodingLane lane, bool handoff, CancellationToken ct)
    {
        if (revision is null) return null;
        var state = (await sessions.GetAsync(id, ct).ConfigureAwait(false))?.Selection;
        // Leaves the state alone when it is stale, user-selected or pinned.
        if (state is null || state.Revision != revision || state.UserSelected || state.Origin == ModelSelectionOrigin.Pinned) return null;
        var updated = state with
        {
            Route = lane.Name,
            Model = lane.Model,
            Origin = handoff ? ModelSelectionOrigin.Handoff : state.Origin
        };
        return await sessions.TrySetSelectionAsync(id, revision.Value, updated, ct).ConfigureAwait(false) ? revision + 1 : null;
    }

    /// <summary>
    /// Sets Reassessment to AfterFailure, which PrepareAsync later includes as the reason. Only
    /// user selection and revision are checked here, not pinning.
    /// </summary>
    public async Task MarkFailedAsync(string id, long? revision, CancellationToken ct)
    {
        if (revision is null) return;
        var current = (await sessions.GetAsync(id, ct).ConfigureAwait(false))?.Selection;
        if (current is null || current.UserSelected || current.Revision != revision) return;
        await sessions.TrySetSelectionAsync(id, revision.Value,
            current with { Reassessment = ModelReassessment.AfterFailure }, ct).ConfigureAwait(false);
    }
}

/// Seeds the default lanes when none are configured: the installed native
/// coding CLIs, one BYOK API lane per provider with a configured key, a Venice
/// decline-aware fallback lane, then the tool-loop fallback lanes.
public sealed class DefaultLaneSeeder : IPostConfigureOptions<CodingLaneOptions>
{
    /// <summary>
    /// Lane name used for the Venice decline fallback lane.
    /// </summary>
    public const string DeclineFallbackLaneName = "venice-uncensored";

    /// <summary>
    /// Array order fixes priority: the first provider with a key and a default model gets 10, the
    /// next 11, and so on. The first item becomes the lane name, and the second is used for key
    /// lookup and default-model lookup.
    /// </summary>
    private static readonly (string Provider, string Name)[] ByokProviders =
    [
        ("openai", "OpenAI"), ("anthropic", "Claude"), ("gemini", "Gemini"),
        ("openrouter", "OpenRouter"), ("deepseek", "DeepSeek"), ("grok", "Grok"), ("venice", "Venice"),
    ];

    private readonly ILlmApiKeyProvider _keys;
    private readonly LlmProvidersOptions _providers;
    private readonly Func<string, bool> _cliInstalled;

    public DefaultLaneSeeder(ILlmApiKeyProvider keys, LlmProvidersOptions providers)
        : this(keys, providers, IsCliInstalled)
    {
    }

    /// Injectable for tests: CLI availability and key configuration are ambient state.
    internal DefaultLaneSeeder(ILlmApiKeyProvider keys, LlmProvidersOptions providers, Func<string, bool> cliInstalled)
    {
        _keys = keys;
        _providers = providers;
        _cliInstalled = cliInstalled;
    }

    private static bool IsCliInstalled(string provider) => CodingLaneDiscovery.IsCliInstalled(provider);

    public void PostConfigure(string? name, CodingLaneOptions options)
    {
        // Any configured lane disables all seeding.
        if (options.Lanes.Count > 0) return;
        var lanes = new List<CodingLane>(CodingLaneDiscovery.NativeLanes(_cliInstalled));

        var priority = 10;
        foreach (var (providerId, providerName) in ByokProviders)
        {
            bool hasKey;
            // PostConfigure is synchronous, so the key check blocks. Any exception counts as
            // having no key.
            try { hasKey = _keys.HasApiKeyAsync(providerName).GetAwaiter().GetResult(); }
            catch { hasKey = false; }
            if (!hasKey) continue;
            var model = DefaultModel(providerName);
            // A provider with a key but no default model gets no lane.
            if (string.IsNullOrWhiteSpace(model)) continue;
            // Example: with keys only for OpenAI and Gemini, and both default models set, lane
            // openai gets priority 10 and lane gemini gets 11.
            lanes.Add(new CodingLane(providerId, providerName, model)
            {
                Description = $"{providerName} API (BYOK)",
                Priority = priority++,
            });
        }

        // Decline-aware fallback: the configured Venice model is tried first when
        // another lane declines a request. Requires a Venice lane; skipped otherwise.
        if (lanes.Any(l => l.Provider == "Venice") &&
            _providers.Venice.DeclineFallbackModel is { } fallback &&
            !string.IsNullOrWhiteSpace(fallback) &&
            !lanes.Any(l => l.Provider == "Venice" && string.Equals(l.Model, fallback.Trim(), StringComparison.Ordinal)))
        {
            // Added only when a Venice lane exists and none already uses the trimmed fallback
            // model. It takes the next priority, 12 in the example above.
            lanes.Add(new CodingLane(DeclineFallbackLaneName, "Venice", fallback.Trim())
            {
                Description = "Venice API (BYOK), tried first when another model declines a request",
                Priority = priority++,
                PreferOnDecline = true,
            });
        }

        // Tool-loop fallback lanes do not depend on configured keys, so they are
        // appended independently.
        lanes.AddRange(CodingLaneDiscovery.ToolLoopFallbackLanes(_cliInstalled));

        // Replaces the empty lane list: native lanes first, then keyed API lanes, the decline
        // fallback, and the tool-loop lanes.
        options.Lanes = lanes;
    }

    /// <summary>
    /// Names missing from this switch yield null, so their lane is skipped.
    /// </summary>
    private string? DefaultModel(string provider) => provider switch
    {
        "OpenAI" => _providers.OpenAI.DefaultModel,
        "Claude" => _providers.Claude.DefaultModel,
        "Gemini" => _providers.Gemini.DefaultModel,
        "OpenRouter" => _providers.OpenRouter.DefaultModel,
        "DeepSeek" => _providers.DeepSeek.DefaultModel,
        "Grok" => _providers.Grok.DefaultModel,
        "Venice" => _providers.Venice.DefaultModel,
        _ => null,
    };
}
