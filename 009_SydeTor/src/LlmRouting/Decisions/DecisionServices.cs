using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SydeTor.LlmRouting.Decisions;

/// <summary>Registers automatic model selection.</summary>
public static class DecisionServices
{
    /// <summary>Registers the <see cref="ModelDecisionSelector"/>; the host registers its IDecisionCredentials.</summary>
    public static IServiceCollection AddSydeTorDecisions(this IServiceCollection services)
    {
        services.AddHttpClient();
        services.TryAddSingleton<ModelDecisionSelector>();
        return services;
    }
}
