using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.PersonalMemory;

/// <summary>Registers the memory services over the host's store, options, availability and write gate.</summary>
public static class PersonalMemoryServiceCollectionExtensions
{
    /// <summary>
    /// Adds <see cref="MemoryConsolidationService"/>, <see cref="PersonalMemoryService"/>, the
    /// <see cref="MemoryConversationSummarizer"/> and, when the
    /// host registered none, the ambient turn provider and one write gate. The host registers
    /// <see cref="IPersonalMemoryStore"/>, <see cref="PersonalMemoryOptions"/> and
    /// <see cref="IPersonalMemoryAvailability"/>; the router is used when one is registered.
    /// </summary>
    public static IServiceCollection AddSwarmPersonalMemory(this IServiceCollection services)
    {
        services.TryAddSingleton<PersonalMemoryWriteGate>();
        services.TryAddSingleton<IPersonalMemoryTurnContextProvider, AmbientPersonalMemoryTurnContextProvider>();
        services.TryAddSingleton(_ => new MemoryConversationSummarizer());
        services.TryAddSingleton(sp => new MemoryConsolidationService(
            sp.GetRequiredService<IPersonalMemoryStore>(),
            sp.GetRequiredService<PersonalMemoryOptions>(),
            sp.GetRequiredService<IPersonalMemoryAvailability>(),
            sp.GetService<ILlmRouter>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<ILogger<MemoryConsolidationService>>(),
            sp.GetRequiredService<PersonalMemoryWriteGate>()));
        services.TryAddSingleton(sp => new PersonalMemoryService(
            sp.GetRequiredService<IPersonalMemoryStore>(),
            sp.GetRequiredService<MemoryConsolidationService>(),
            sp.GetRequiredService<PersonalMemoryOptions>(),
            sp.GetRequiredService<IPersonalMemoryAvailability>(),
            sp.GetService<ILlmRouter>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<ILogger<PersonalMemoryService>>()));
        return services;
    }
}
