/*
 * Registers a caller-chosen Model Scout candidate source as a singleton in the service collection.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

/// <summary>Registers Model Scout's candidate source.</summary>
public static class ModelScoutServiceCollectionExtensions
{
    /// <summary>Registers <typeparamref name="TSource"/> as the <see cref="IModelScoutCandidateSource"/>.</summary>
    public static IServiceCollection AddSydeTorModelScout<TSource>(this IServiceCollection services)
        where TSource : class, IModelScoutCandidateSource
    {
        // TryAddSingleton adds nothing when any IModelScoutCandidateSource is already registered,
        // so the first registration wins and later calls are ignored.
        services.TryAddSingleton<IModelScoutCandidateSource, TSource>();
        return services;
    }
}
