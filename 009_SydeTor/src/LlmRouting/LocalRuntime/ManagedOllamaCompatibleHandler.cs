using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>
/// Holds every model request the host's HTTP clients send to the OpenAI-compatible /v1 routes of an
/// Ollama server it manages (the native provider admits its own requests) to the admission rules of
/// <see cref="IOllamaArtifactAdmission"/>: a request for a held model version is refused before it
/// is sent, and pulls and activations of the model wait until its response has been read.
/// </summary>
public sealed class ManagedOllamaCompatibleHandler(IOllamaArtifactAdmission admission) : DelegatingHandler
{
    /// <summary>Adds the handler to every HTTP client the container creates.</summary>
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<ManagedOllamaCompatibleHandler>();
        services.ConfigureHttpClientDefaults(builder => builder.AddHttpMessageHandler<ManagedOllamaCompatibleHandler>());
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Post || request.Content is null || request.RequestUri is not { } uri || !IsModelRoute(uri))
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var endpoint = uri.GetLeftPart(UriPartial.Authority);
        using var lease = await admission.AdmitAsync(endpoint, async () =>
        {
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var model = (string?)body?["model"] ?? "";
            return (model, await InstalledDigestAsync(endpoint, model, cancellationToken).ConfigureAwait(false));
        }, cancellationToken).ConfigureAwait(false);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The whole answer is read under the lease, so nothing replaces the artifact mid-answer.
        await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
        return response;
    }

    private static bool IsModelRoute(Uri uri) =>
        uri.AbsolutePath.TrimEnd('/') is var path
        && (path.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith("/v1/completions", StringComparison.OrdinalIgnoreCase));

    /// <summary>The digest the server now lists for <paramref name="model"/>, or null when it lists none.</summary>
    private async Task<string?> InstalledDigestAsync(string endpoint, string model, CancellationToken ct)
    {
        using var tags = new HttpRequestMessage(HttpMethod.Get, endpoint + "/api/tags");
        using var response = await base.SendAsync(tags, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        var list = await response.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false);
        return (list?["models"] as JsonArray ?? [])
            .Where(m => ManagedOllamaArtifact.ModelKey((string?)m?["name"] ?? (string?)m?["model"] ?? "") == ManagedOllamaArtifact.ModelKey(model))
            .Select(m => (string?)m?["digest"])
            .FirstOrDefault();
    }
}
