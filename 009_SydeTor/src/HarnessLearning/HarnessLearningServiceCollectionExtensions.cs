using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SydeTor.HarnessLearning;

/// <summary>Registers harness learning with a host.</summary>
public static class HarnessLearningServiceCollectionExtensions
{
    /// <summary>
    /// Registers the <see cref="HarnessLearningHost"/> that <paramref name="host"/> builds (when
    /// <paramref name="registerHost"/>) and the given <paramref name="options"/> (when
    /// <paramref name="registerOptions"/>); a registration made earlier is kept.
    /// </summary>
    public static IServiceCollection AddHarnessLearning(
        this IServiceCollection services,
        Func<IServiceProvider, HarnessLearningHost> host,
        HarnessLearningOptions options,
        bool registerHost,
        bool registerOptions)
    {
        if (registerHost)
            services.TryAddSingleton(host);
        if (registerOptions)
            services.TryAddSingleton(options);
        return services;
    }
}
