using System.Net;
using System.Net.NetworkInformation;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers;

/// <summary>Finds OpenAI-compatible model servers (llama.cpp, vLLM, llamafile, LM Studio, ...) listening on this
/// machine that no configured source names yet.</summary>
public sealed class LocalModelServerDiscovery(ConfiguredModelCatalog catalog)
{
    /// <summary>The ports local model servers listen on by default.</summary>
    private static readonly int[] ModelServerPorts = [1234, 5000, 5001, 8000, 8080, 8081, 8888];

    /// <summary>The /v1 roots of the loopback listeners on those ports.</summary>
    public static IEnumerable<string> ListeningEndpoints()
    {
        IPEndPoint[] listeners;
        try { listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(); }
        catch (NetworkInformationException) { return []; }
        return listeners
            .Where(l => (IPAddress.IsLoopback(l.Address) || l.Address.Equals(IPAddress.Any) || l.Address.Equals(IPAddress.IPv6Any))
                        && ModelServerPorts.Contains(l.Port))
            .Select(l => l.Port)
            .Distinct()
            .Order()
            .Select(port => $"http://127.0.0.1:{port}/v1");
    }

    /// <summary>A source for each of <paramref name="candidates"/> that is not among <paramref name="known"/>
    /// and lists at least one model; the source uses its first model.</summary>
    public async Task<IReadOnlyList<ConfiguredModelSource>> DiscoverAsync(
        IEnumerable<string> candidates, IEnumerable<string?> known, CancellationToken ct = default)
    {
        var knownKeys = known.Where(e => !string.IsNullOrWhiteSpace(e)).Select(ManagedOllamaArtifact.EndpointKey).ToHashSet();
        var found = new List<ConfiguredModelSource>();
        foreach (var endpoint in candidates.Where(e => !knownKeys.Contains(ManagedOllamaArtifact.EndpointKey(e))))
        {
            var port = new Uri(endpoint).Port;
            var source = new ConfiguredModelSource
            {
                Name = $"local-{port}",
                Kind = "Compatible",
                Endpoint = endpoint,
                RequiresApiKey = false,
            };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            var models = await catalog.DiscoverAsync(source, timeout.Token).ConfigureAwait(false);
            if (models.Models.Count == 0) continue;
            source.Model = models.Models[0];
            found.Add(source);
        }

        return found;
    }
}
