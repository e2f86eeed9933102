using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>Registers the background shell manager.</summary>
public static class BackgroundShellServiceCollectionExtensions
{
    /// <summary>
    /// One <see cref="BackgroundShellManager"/> per container, configured through <paramref name="configure"/>.
    /// A registered <see cref="BackgroundShellOwnership"/> records its processes.
    /// </summary>
    public static IServiceCollection AddSydeTorBackgroundShell(
        this IServiceCollection services, Action<BackgroundShellOptions>? configure = null)
    {
        services.AddOptions<BackgroundShellOptions>();
        if (configure is not null) services.Configure(configure);
        services.TryAddSingleton(sp => new BackgroundShellManager(
            sp.GetRequiredService<IOptions<BackgroundShellOptions>>(),
            sp.GetService<BackgroundShellOwnership>()));
        return services;
    }
}
