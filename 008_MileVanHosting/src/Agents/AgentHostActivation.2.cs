using SydeTor.Coding.Agents;
using MileVan.Hosting.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting.Agents;

/// <summary>
/// Hosted service that initializes the team and attaches the host on start, and detaches it
/// (cancelling running agents) on stop.
/// </summary>
internal sealed class AgentHostActivation : IHostedService
{
    private readonly AgentTeam _team;
    private readonly MileVanAgentHost _host;
    private readonly IServiceProvider _services;
    private readonly ILogger<AgentHostActivation>? _logger;
    private volatile bool _stopping;

    public AgentHostActivation(AgentTeam team, MileVanAgentHost host, IServiceProvider services, ILogger<AgentHostActivation>? logger = null)
    {
        _team = team;
        _host = host;
        _services = services;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _team.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Subscribed only after InitializeAsync finishes, so settlements during initialization
        // never reach the hooks; if initialization throws, nothing is subscribed or attached.
        _team.AgentSettled += OnAgentSettledAsync;
        _team.AttachHost(_host);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Set before detaching, so a run that detaching cancels still passes the check in the
        // handler.
        _stopping = true;
        // Detach before unsubscribing: cancelled runs can still settle into the handler while it
        // is subscribed.
        _team.DetachHost(_host, cancelRunning: true);
        _team.AgentSettled -= OnAgentSettledAsync;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fires the SubagentStop hooks for an agent whose run settled, but only while this host is
    /// attached. The one exception is the shutdown window, where a run settles as cancelled after
    /// the host detached; that one still fires here.
    /// </summary>
    private async Task OnAgentSettledAsync(AgentRecord record)
    {
        // Hooks run while attached; after detach, only cancelled runs during shutdown get through,
        // and any other settlement is dropped.
        if (!_team.IsAttached(_host) && !(_stopping && record.State == AgentState.Cancelled))
        {
            return;
        }

        // Hook warnings are logged one by one and never thrown, so a failing hook does not reach
        // the team's settle path.
        foreach (var warning in await _services.SubagentStopAsync(record).ConfigureAwait(false))
        {
            _logger?.LogWarning("SubagentStop hook for agent {Agent}: {Warning}", record.Id, warning);
        }
    }
}
