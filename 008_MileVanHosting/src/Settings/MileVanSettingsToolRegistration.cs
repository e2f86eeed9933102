using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Coding.Settings;

namespace MileVan.Hosting.Settings;

/// <summary>
/// Make the agent actually USE the settings it fetches: registers the
/// agent settings tools with the capability catalog at startup.
/// </summary>
public sealed class MileVanSettingsToolRegistration : Microsoft.Extensions.Hosting.IHostedService
{
    private readonly IAgentSettingsHost _host;
    private readonly SydeTor.Agent.Abstractions.ICapabilityCatalog _catalog;

    public MileVanSettingsToolRegistration(
        SydeTor.Coding.Settings.IAgentSettingsHost host,
        SydeTor.Agent.Abstractions.ICapabilityCatalog catalog)
    {
        _host = host;
        _catalog = catalog;
    }

    /// <summary>
    /// Runs once at host start; every descriptor from AgentSettingsTools.Create is registered
    /// before the host finishes starting, so the tools exist before the agent's first turn.
    /// Stopping registers nothing and removes nothing.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        foreach (var d in SydeTor.Coding.Settings.AgentSettingsTools.Create(_host))
            _catalog.Register(d);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
