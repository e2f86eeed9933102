using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SydeTor.Coding.Agents;

public static class AgentTeamServiceCollectionExtensions
{
    /// <summary>
    /// Registers the one <see cref="AgentTeam"/> of the host with its options; the store
    /// (<see cref="IAgentTeamStore"/>) is registered by the host. Definitions and work admission
    /// are joined when the host registers them.
    /// </summary>
    public static IServiceCollection AddSydeTorAgentTeam(
        this IServiceCollection services, Action<AgentTeamOptions>? configure = null)
    {
        var options = services.AddOptions<AgentTeamOptions>();
        if (configure is not null)
            options.Configure(configure);
        services.TryAddSingleton(sp =>
        {
            var monitor = sp.GetRequiredService<IOptionsMonitor<AgentTeamOptions>>();
            return new AgentTeam(
                sp.GetRequiredService<IAgentTeamStore>(),
                () => monitor.CurrentValue,
                sp.GetService<ILogger<AgentTeam>>(),
                sp.GetService<TimeProvider>(),
                sp.GetService<IAgentDefinitionSource>(),
                sp.GetService<RuntimeWorkAdmission>());
        });
        return services;
    }
}
