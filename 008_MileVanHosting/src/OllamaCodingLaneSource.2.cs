/*
 * Supplies coding lanes that combine the configured lanes with what a live Ollama server reports.
 * Each refresh builds a fresh lane set from the options, reads the saved sources, asks Ollama for
 * its models with a short timeout, and publishes the result as one snapshot. Readers use that last
 * snapshot without waiting, or fall back to the plain options until the first refresh finishes.
 */
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MileVan.Hosting;

public sealed class OllamaCodingLaneSource(IOptions<CodingLaneOptions> options, IOptions<OllamaProviderOptions> ollama, ModelSourcesStore store, OllamaSetupClient client, ILogger<OllamaCodingLaneSource> logger) : ICodingLaneSource
{
    /// <summary>
    /// Lets only one refresh run at a time, so two inventory calls cannot race to write the
    /// snapshot.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private CodingLaneSet? snapshot;
    public CodingLaneSet GetLanes() => Volatile.Read(ref snapshot) ?? CodingLaneSet.From(options.Value);
    /// <summary>
    /// Admission checks never contact Ollama. They use whatever snapshot is already stored.
    /// </summary>
    public ValueTask<CodingLaneSet> GetAdmissionLanesAsync(string conversationId, CancellationToken ct = default) => ValueTask.FromResult(GetLanes());
    public async ValueTask<CodingLaneSet> GetLanesAsync(string conversationId, CancellationToken ct = default)
    {
        // Every routing call waits for a fresh inventory, so lanes follow models added or removed
        // since the last turn.
        await RefreshAsync(ct).ConfigureAwait(false);
        return GetLanes();
    }
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var baseline = CodingLaneSet.From(options.Value);
            var document = store.Read();
            var configured = document.Sources.FirstOrDefault(s => s.Kind == "Ollama");
            // A disabled saved Ollama source removes all Ollama-provider lanes. When no Ollama
            // source is saved, the inventory is still tried against the configured endpoint.
            if (configured is { Enabled: false })
            {
                Volatile.Write(ref snapshot, baseline with { Lanes = baseline.Lanes.Where(l => l.Provider != "Ollama").ToArray() });
                return;
            }
            var endpoint = ollama.Value.Endpoint;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The caller's token is linked to a 4-second limit. A timeout on its own lands in
                // the general catch below, not the rethrow.
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                var inventory = await client.InventoryAsync(endpoint, timeout.Token).ConfigureAwait(false);
                var merged = OllamaCodingLanes.Merge(baseline.Lanes, endpoint, inventory.Models, document.LocalModels, document.PreferLocalModelsOnDecline);
                // Lanes are published ordered by Priority, lowest first.
                Volatile.Write(ref snapshot, baseline with { Lanes = merged.OrderBy(l => l.Priority).ToArray() });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation is passed up.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Ollama inventory unavailable; automatic local fallback is not offered.");
                // When the inventory fails, the Ollama lanes stay but lose PreferOnDecline, so a
                // decline does not fall back to a server that is not answering.
                Volatile.Write(
                    ref snapshot,
                    baseline with
                    {
                        Lanes = baseline.Lanes
                            .Select(l => l.Provider != "Ollama" ? l : l with { PreferOnDecline = false })
                            .ToArray(),
                    });
            }
        }
        finally { gate.Release(); }
    }
}
