using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SydeTor.Coding.Agents;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Improvement;

namespace MileVan.Hosting.Agents;

internal sealed class AgentHostActivation(
    AgentTeam team, MileVanAgentHost host, IServiceProvider services,
    ILogger<AgentHostActivation>? logger = null) : IHostedService
{
    /// <summary>
    /// Volatile because StopAsync sets it while event handlers read it on other threads.
    /// </summary>
    private volatile bool _stopping;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await team.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Handlers are subscribed before AttachHost, so events raised once this host is attached
        // reach them.
        team.AgentSettled += OnAgentSettledAsync;
        team.HandoffBlocked += OnHandoffBlockedAsync;
        team.AttachHost(host);
        // Re-assess a handoff that blocked before this process started.
        foreach (var record in team.Snapshot().Where(r => r.Handoff?.State
            == AgentHandoffState.Blocked))
            await OnHandoffBlockedAsync(record).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Finish work already running in its own session, but do not start a
        // second parent into ConversationRunner while runners are being torn
        // down.
        _stopping = true;
        // Detach runs before unsubscribing so that agents settled by the interrupt still reach
        // OnAgentSettledAsync and canceled ones are reported.
        await team.DetachHostAsync(host, interrupt: true, cancellationToken).ConfigureAwait(false);
        team.AgentSettled -= OnAgentSettledAsync;
        team.HandoffBlocked -= OnHandoffBlockedAsync;
    }

    /// <summary>
    /// Hand a blocked handoff to self-improvement capture.
    /// </summary>
    private Task OnHandoffBlockedAsync(AgentRecord record)
    {
        // Only the attached instance owns capture, and nothing is started
        // while this host is stopping.
        if (!team.IsAttached(host) || _stopping) return Task.CompletedTask;
        return SelfImprovementCapture.HandoffBlockedAsync(services, record);
    }

    private async Task OnAgentSettledAsync(AgentRecord record)
    {
        // A graceful stop still settles owned sessions after detachment; only
        // canceled agents are reported then.
        if (!team.IsAttached(host) && (!_stopping || record.State != AgentState.Canceled)) return;
        var warnings = await MileVanTurnHooks.SubagentStopAsync(services, record).ConfigureAwait(false);
        foreach (var warning in warnings)
            logger?.LogWarning("SubagentStop hook for agent {Agent}: {Warning}", record.Id, warning);
    }
}
