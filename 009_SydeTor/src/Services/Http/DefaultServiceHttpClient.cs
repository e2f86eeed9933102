using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Http;

/// <summary>Service HTTP access through a named client of the host's factory.</summary>
public sealed class DefaultServiceHttpClient(IHttpClientFactory factory) : IServiceHttpClient
{
    /// <summary>The name of the client it asks the factory for.</summary>
    public const string ClientName = "sydetor-services";

    /// <inheritdoc />
    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        factory.CreateClient(ClientName).SendAsync(request, ct);
}
