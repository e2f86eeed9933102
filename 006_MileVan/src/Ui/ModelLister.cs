/*
 * Prints each registered LLM provider's availability and its models to the console. PrintAsync
 * sorts providers by name case-insensitively, probes them all concurrently, and prints results
 * only after every probe has finished. Each probe checks connectivity and fetches models only when
 * that check succeeds. It stops waiting after 20 seconds, and timeouts, cancellation and
 * exceptions become unavailable results carrying a message.
 */
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Ui;

public static class ModelLister
{
    private sealed record Probe(string Provider, bool Healthy, string Message, List<string> Models);

    public static async Task PrintAsync(ILlmProviderRegistry registry, CancellationToken ct)
    {
        var providers = registry.GetAllProviders()
            .OrderBy(p => p.ProviderName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A slow or hung provider must not stall the whole listing.
        var probes = await Task.WhenAll(providers.Select(p => ProbeAsync(p, ct)).ToList()).ConfigureAwait(false);
        // Task.WhenAll returns results in input order, so output follows the sorted provider
        // order.
        foreach (var probe in probes)
        {
            if (probe.Healthy)
            {
                // The provider name is padded to 14 columns so the status words line up.
                Console.WriteLine($"{probe.Provider,-14} available   {probe.Models.Count} model(s)");
                // At most ten models are shown; for 23 models the last line reads "... 13 more".
                foreach (var model in probe.Models.Take(10)) Console.WriteLine("    " + model);
                if (probe.Models.Count > 10) Console.WriteLine($"    ... {probe.Models.Count - 10} more");
            }
            else
            {
                Console.WriteLine($"{probe.Provider,-14} unavailable {Short(probe.Message)}");
            }
        }
    }

    private static async Task<Probe> ProbeAsync(ILlmProvider provider, CancellationToken ct)
    {
        try
        {
            var work = Task.Run(async () =>
            {
                var (healthy, message) = await provider.TestConnectivityAsync().ConfigureAwait(false);
                var models = healthy ? await provider.GetAvailableModelsAsync().ConfigureAwait(false) : new List<string>();
                return new Probe(provider.ProviderName, healthy, message, models);
            }, ct);

            // Whichever finishes first wins: the probe work or a 20-second delay; if the delay
            // wins, the provider is reported as timed out.
            var probe = await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(20), ct)).ConfigureAwait(false);
            return probe == work ? await work.ConfigureAwait(false) : new Probe(provider.ProviderName, false, "timed out", new List<string>());
        }
        catch (OperationCanceledException)
        {
            return new Probe(provider.ProviderName, false, "cancelled", new List<string>());
        }
        catch (Exception ex)
        {
            return new Probe(provider.ProviderName, false, ex.Message, new List<string>());
        }
    }

    private static string Short(string message)
    {
        // A blank message prints nothing after "unavailable".
        if (string.IsNullOrWhiteSpace(message)) return "";
        var clean = message.ReplaceLineEndings(" ");
        // Line breaks become spaces, then the text is cut at 120 characters plus an ellipsis.
        return clean.Length > 120 ? clean[..120] + "…" : clean;
    }
}
