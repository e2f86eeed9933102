using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Registration for Lanverel's self improvement loop.
/// </summary>
/// <remarks>
/// The kernel (<c>SydeTor.Coding</c>) owns the backlog format; everything that needs to know how MileVan
/// itself is built and started lives in this folder.
/// </remarks>
public static class MileVanSelfImprovement
{
    /// <summary>
    /// Register the backlog and its option surface.
    /// </summary>
    /// <remarks>
    /// Only registrations are made here; nothing is started.
    /// </remarks>
    public static IServiceCollection AddMileVanSelfImprovement(
        this IServiceCollection services,
        MileVanDataPaths paths,
        IConfiguration configuration)
    {
        // TryAdd keeps any registration the host made earlier, so calling this twice does not
        // duplicate services.
        services.TryAddSingleton<SessionWorkspaceOverrides>();

        services.TryAddSingleton<ISelfImprovementBacklog>(_ => new JsonFileSelfImprovementBacklog(paths.SelfImprovementDirectory));

        // Options come from the Coding:SelfImprovement section, the same section BindOptions
        // reads.
        services.AddSydeTorSelfImprovement(o =>
            configuration.GetSection("Coding:SelfImprovement").Bind(o));

        return services;
    }

    /// <summary>Bind the options once, for the composition root's own consumers (endpoints, backlog reads).</summary>
    public static SelfImprovementOptions BindOptions(IConfiguration configuration)
    {
        // Keys missing from configuration keep the defaults of a new SelfImprovementOptions.
        var options = new SelfImprovementOptions();
        configuration.GetSection("Coding:SelfImprovement").Bind(options);
        return options;
    }
}
