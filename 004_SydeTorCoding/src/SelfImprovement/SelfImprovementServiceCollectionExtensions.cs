/*
 * Registers the self-improvement options with the dependency-injection options system, filled in
 * by a delegate the caller supplies.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SydeTor.Coding.SelfImprovement;

/// <summary>Registers the self-improvement settings.</summary>
public static class SelfImprovementServiceCollectionExtensions
{
    /// <summary>Binds <see cref="SelfImprovementOptions"/> through <paramref name="configure"/>.</summary>
    public static IServiceCollection AddSydeTorSelfImprovement(
        this IServiceCollection services, Action<SelfImprovementOptions> configure)
    {
        // The delegate does not run here; it runs each time the options are built on resolution,
        // so it must not depend on call order at registration.
        services.AddOptions<SelfImprovementOptions>().Configure(configure);
        return services;
    }
}
