/*
 * Narrows configured decision candidates to local Ollama models that can actually run, and adapts
 * the secret vault to the decision credential interface. Eligibility first requires an absolute
 * loopback http or https endpoint and no disabled Ollama model source. It then loads the
 * conversation's lanes and the Ollama inventory, and each surviving candidate carries a
 * description prefix.
 */
using MileVan.Commands;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Hosting;

public sealed class VaultDecisionCredentials(SydeTor.Secrets.ISecretVault vault) : IDecisionCredentials { public Task<string> ResolveAsync(string name, CancellationToken ct) => vault.GetValueAsync(name, ct); }
public sealed record PreparedModelSelection(string Lane, string Model, long? Revision, string Notice, SydeTor.Abstractions.LlmRouting.LlmOverrideProvenance? Provenance = null, bool RoutineDelegation = false);
public sealed class DelegatedModelInventory(ICodingLaneSource lanes, OllamaSetupClient ollama, Microsoft.Extensions.Options.IOptions<OllamaProviderOptions> options, ModelSourcesStore sources, LaneHealthTracker? health = null) : IDelegatedModelInventory
{
    public async Task<IReadOnlyList<ModelDecisionCandidate>> GetEligibleAsync(string conversationId, string task, IReadOnlyList<ModelDecisionCandidate> configured, CancellationToken ct)
    {
        // Any failed precondition returns an empty list before lanes or inventory are queried.
        var endpoint = options.Value.Endpoint; if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || !uri.IsLoopback || uri.Scheme is not ("http" or "https") || sources.Read().Sources.Any(s => s.Kind == "Ollama" && !s.Enabled)) return [];
        var current = await lanes.GetLanesAsync(conversationId, ct).ConfigureAwait(false); var inventory = await ollama.InventoryAsync(endpoint, ct).ConfigureAwait(false);
        // A candidate survives only if its Route matches, case-insensitively, a non-native Ollama
        // lane that the health tracker, when present, does not report as unavailable. Its Model
        // must also match an inventory name exactly, and that model must be on-device, support
        // tools and list a completion capability.
        return configured.Where(candidate => current.Lanes.FirstOrDefault(l => l.Name.Equals(candidate.Route, StringComparison.OrdinalIgnoreCase)) is { IsNative: false } lane && lane.Provider.Equals("Ollama", StringComparison.OrdinalIgnoreCase) && health?.IsUnavailable(lane.HealthKeyOrName, out _, current.HealthScope) != true && inventory.Models.Any(model => model.Name == candidate.Model && model.IsOnDevice && model.SupportsTools && model.Capabilities.Contains("completion", StringComparer.OrdinalIgnoreCase))).Select(candidate => candidate with { Description = "Confirmed installed on this device with text generation and tools; local worker candidate. " + candidate.Description }).ToArray();
    }
}
