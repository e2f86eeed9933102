using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Abstractions;

namespace SydeTor.Coding.Web;

/// <summary>Registers the web tools.</summary>
public static class WebToolsServiceCollectionExtensions
{
    /// <summary>The Brave search provider and its options; the host registers the <see cref="IWebSearchKeySource"/>.</summary>
    public static IServiceCollection AddSydeTorWebSearch(this IServiceCollection services, Action<WebToolsOptions>? configure = null)
    {
        // AddOptions makes IOptions<WebToolsOptions> resolvable even when configure is null.
        services.AddOptions<WebToolsOptions>();
        if (configure is not null) services.Configure(configure);
        // One named client, registered under the WebTools type name, serves both the search
        // provider and WebTools.
        services.AddHttpClient(nameof(WebTools));
        // TryAdd keeps any IWebSearchProvider registered earlier. IWebSearchKeySource is resolved
        // only when the provider is first built, so a missing key source fails at that point, not
        // at registration.
        services.TryAddSingleton<IWebSearchProvider>(sp => new BraveWebSearchProvider(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(WebTools)),
            sp.GetRequiredService<IWebSearchKeySource>(),
            sp.GetRequiredService<IOptions<WebToolsOptions>>()));
        return services;
    }

    /// <summary><c>web.search</c> and <c>web.fetch</c>, registered in the capability catalog when the host starts.</summary>
    public static IServiceCollection AddSydeTorWebTools(this IServiceCollection services)
    {
        // WebTools needs an IWebSearchProvider, so AddSydeTorWebSearch or another provider
        // registration must also be present. It gets a client of the same name that
        // AddSydeTorWebSearch registers.
        services.TryAddSingleton(sp => new WebTools(
            sp.GetRequiredService<IWebSearchProvider>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(WebTools)),
            sp.GetRequiredService<IOptions<WebToolsOptions>>()));
        // The hosted service adds the tool descriptors to the catalog when the host starts.
        services.AddHostedService<WebToolsRegistration>();
        return services;
    }

    private sealed class WebToolsRegistration(WebTools tools, ICapabilityCatalog catalog) : IHostedService, IRuntimeCapabilityRegistration
    {
        public Task StartAsync(CancellationToken ct)
        {
            // Registration runs synchronously, and the cancellation token is not consulted.
            foreach (var descriptor in tools.Descriptors) catalog.Register(descriptor);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is removed from the catalog when the host stops.
        /// </summary>
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
