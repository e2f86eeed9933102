/*
 * Wires the agent team into the host: a JSON file store under the agents directory, team options
 * bound from Coding:Agents, the shared runner pool, the host object and two hosted services, plus
 * a keyed context injector that lists a conversation's undelivered child agents. When the bound
 * options are enabled, coding options also gain the delegation instructions and the injector's
 * name for both ordinary and native lanes. At start, AgentToolRegistration puts the agent tools in
 * the capability catalog.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Agents;

namespace MileVan.Hosting.Agents;

public static class MileVanAgentsRegistration
{
    /// <summary>
    /// This text is appended to the coding model's additional instructions when agents are enabled.
    /// It describes the agents tools, worktree isolation and independent follow-up work, so editing
    /// it changes what the model is told it can do.
    /// </summary>
    private const string DelegationInstructions =
        "Agents: for work that splits into independent parts (research several things, change separate areas, check a fix while you continue, operate a website in the background), start agents with agents.spawn. Each agent is a full coding agent in its own session with your tools (files, shell, Chrome with the person's signed-in profile, the desktop, connected apps) and returns at once with an agentId. Give each a complete, self-contained task with the files, URLs, constraints and the result you expect; it cannot see this conversation. Keep working, then collect results with agents.wait (blocks until they finish) or agents.status. If you end your turn while agents still work, their results come back to you as one message when all have finished. Use agents.send for follow-ups and agents.cancel for work that is no longer needed. When automatic routine delegation is enabled, delegate bounded routine work such as extracting receipt fields, checking links or summarizing test results without naming a lane/model; the host assesses the task and can choose a local worker. Include a checkable expected result and the evidence to read. Keep difficult planning, ambiguous judgments and final acceptance on your stronger model. Reuse verified learned procedures for repeatable tasks instead of making another model call. Check an agent's result before you rely on it; do small or tightly coupled work yourself. When agents change files in parallel, start each with isolation: \"worktree\": it then works in its own git worktree on a new branch (milevan/agent-...) made from your current HEAD, and its report names the branch, the worktree path and whether uncommitted changes remain. Review an agent's branch with git (git log HEAD..<branch>, git diff HEAD...<branch>) and merge it yourself with git merge when it is right; nothing is merged for you. A worktree is removed when its agent is deleted only if it is clean and its branch is merged. When an \"Agent roles\" index is present, start a role with agents.spawn { agent: \"<name>\" }: the agent gets that role's instructions, default lane/model and tool limits. Start separate follow-up work outside the person's current request only when the person has separately authorized that work. Do not start unsolicited outside-scope jobs. For authorized follow-up work, use agents.spawn { independent: true } with a complete brief (use isolation: \"worktree\" when it edits files). It starts at once in its own session listed under this one, its result is not handed back to you and agents.wait does not wait for it; mention in your reply that you started it. Keep doing the person's request yourself; never start independent work for it.";

    /// <summary>
    /// Register the host-owned agent-team primitive and adapt it to ordinary
    /// runnable coding conversations.
    /// </summary>
    public static IServiceCollection AddMileVanAgents(
        this IServiceCollection services, MileVanDataPaths paths, IConfiguration configuration)
    {
        // The TryAdd calls leave a store, runner source or host registered earlier in place, so a
        // caller can substitute its own before calling this method.
        services.TryAddSingleton<IAgentTeamStore>(_
            => new JsonFileAgentTeamStore(paths.AgentsDirectory));
        services.AddSydeTorAgentTeam(o => configuration.GetSection("Coding:Agents").Bind(o));
        services.TryAddSingleton<IConversationRunnerSource>(sp
            => new ConversationRunnerPool(sp));
        services.TryAddSingleton<MileVanAgentHost>();
        // The generic host starts hosted services in registration order by default, so activation
        // attaches the host to the team before the tools are registered.
        services.AddHostedService<AgentHostActivation>();
        services.AddHostedService<AgentToolRegistration>();
        // The "codingAgents" injector: the agents this conversation started whose results it has not had yet, with their state.
        services.AddKeyedSingleton<IContextInjector>("codingAgents", (sp, _) => new ContextInjector((request, _) =>
            Task.FromResult(sp.GetRequiredService<AgentTeam>().Children(request.ConversationId, includeDelivered: false) is { Count: > 0 } agents
                ? "Your agents:\n" + string.Join("\n", agents.Select(a => $"- {a.Title} (agentId {a.Id}): {a.State}"))
                : null)));
        // PostConfigure runs after ordinary Configure calls, so the delegation text lands after
        // any configured instructions. It binds a fresh AgentTeamOptions from the same section.
        // When Enabled is false, the instructions and injector names are left out, but the
        // services and tools are still registered.
        services.PostConfigure<CodingOptions>(coding =>
        {
            var options = new AgentTeamOptions();
            configuration.GetSection("Coding:Agents").Bind(options);
            if (!options.Enabled) return;
            // Whitespace-only instructions are replaced outright. Otherwise they are trimmed and
            // joined by a newline, so "Be brief.  " becomes "Be brief." followed by a newline and
            // the delegation text.
            coding.AdditionalInstructions = string.IsNullOrWhiteSpace(coding.AdditionalInstructions)
                ? DelegationInstructions
                : coding.AdditionalInstructions.Trim() + Environment.NewLine
                    + DelegationInstructions;
            // The case-insensitive checks keep the name from being listed twice if it is already
            // configured. The name must match the key of the injector registered above.
            if (!coding.AdditionalInjectorNames.Contains("codingAgents", StringComparer.OrdinalIgnoreCase))
                coding.AdditionalInjectorNames.Add("codingAgents");
            // A lane that already runs its own coding loop must be able to
            // delegate too.
            if (!coding.NativeLaneInjectorNames.Contains("codingAgents", StringComparer.OrdinalIgnoreCase))
                coding.NativeLaneInjectorNames.Add("codingAgents");
        });
        return services;
    }
}

/// <summary>Registers the agents tools at host start; each call acts for the current turn's conversation.</summary>
internal sealed class AgentToolRegistration(
    ICapabilityCatalog catalog, AgentTeam team, ICurrentTurnContextAccessor turns) : IHostedService, IRuntimeCapabilityRegistration
{
    /// <summary>
    /// The lambda reads turns.Current each time it is invoked, not once here. A tool call therefore
    /// resolves the conversation of the turn running at that moment, and gets null when no turn is
    /// current.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var tool in AgentTool.Create(team, () => turns.Current?.ConversationId))
            catalog.Register(tool);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is removed from the catalog on stop; the registered tools stay in place.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
