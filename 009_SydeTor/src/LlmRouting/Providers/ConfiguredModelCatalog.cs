/*
 * Lists a configured OpenAI-compatible source's models with a GET on its models route, and tags
 * the catalog with the source's name as provenance.
 */
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers;

/// <summary>Reads the model list of a configured OpenAI-compatible source (its /models route).</summary>
public sealed class ConfiguredModelCatalog(IHttpClientFactory http, ILlmApiKeyProvider keys)
{
    /// <summary>The source's models; an unreachable or refusing server gives an empty catalog with the reason.</summary>
    public async Task<LlmModelCatalog> DiscoverAsync(ConfiguredModelSource source, CancellationToken ct = default)
    {
        var provenance = "configured-source:" + source.Name;
        try
        {
            // The key is fetched only when the source requires one, and a blank key sends no
            // Authorization header.
            var key = source.RequiresApiKey ? await keys.GetApiKeyAsync(source.Provider).ConfigureAwait(false) : null;
            var node = await LlmHttp.SendAsync(http.CreateClient(source.Provider), source.Provider, HttpMethod.Get,
                LlmHttp.Combine(source.Endpoint ?? "", "models"), null,
                h => { if (!string.IsNullOrWhiteSpace(key)) h.Authorization = new("Bearer", key); }, ct).ConfigureAwait(false);
            var models = (node["data"] as JsonArray ?? [])
                .Select(m => (string?)m?["id"])
                .OfType<string>()
                .Where(id => id.Length > 0)
                .ToArray();
            return new LlmModelCatalog(models, provenance);
        }
        catch (Exception ex) when (ex is LlmProviderException or UriFormatException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // The catch filter turns provider errors, bad URIs and cancellations into an empty
            // catalog that carries the reason. It does this only while the caller's token is not
            // cancelled, so a cancellation by the caller still propagates.
            return new LlmModelCatalog([], provenance) { UnavailableReason = ex.Message };
        }
    }
}
