/*
 * Registers the agent team's store, host, runner pool and start-up hosted service in a service
 * collection, then post-configures the coding options. Defaults only fill gaps: the TryAdd
 * registrations keep any existing service registration, and the post-configure step touches the
 * coding options only when the Coding:Agents section binds with Enabled set. That step appends the
 * fixed agent instructions and adds one injector name to both injector lists, skipping a list that
 * already holds the name in any casing.
 */
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MileVan.Hosting.Agents;

/// <summary>
/// Wires MileVan's agent team: background agents that run whole sessions of their own and report
/// back (<see cref="IAgentTeam"/>, <see cref="SydeTor.Coding.Agents.AgentTool"/>). The host
/// (<see cref="MileVanAgentHost"/>) attaches when the host starts. The coding instructions for
/// agents are added only when <c>Coding:Agents:Enabled</c> is set.
/// </summary>
public static class MileVanAgentsRegistration
{
    private const string CodingAgentsInjectorName = "codingAgents";

    private const string CodingAgentsInstructions = "Agents: for work that splits into independent parts (research several things, change separate areas, check a fix while you continue, operate a website in the background), start agents with agents.spawn. Each agent is a full coding agent in its own session with your tools (files, shell, Chrome with the person's signed-in profile, the desktop, connected apps) and returns at once with an agentId. Give each a complete, self-contained task with the files, URLs, constraints and the result you expect; it cannot see this conversation. Keep working, then collect results with agents.wait (blocks until they finish) or agents.status. If you end your turn while agents still work, their results come back to you as one message when all have finished. Use agents.send for follow-ups and agents.cancel for work that is no longer needed. Check an agent's result before you rely on it; do small or tightly coupled work yourself. When agents change files in parallel, start each with isolation: \"worktree\": it then works in its own git worktree on a new branch (milevan/agent-...) made from your current HEAD, and its report names the branch, the worktree path and whether uncommitted changes remain. Review an agent's branch with git (git log HEAD..<branch>, git diff HEAD...<branch>) and merge it yourself with git merge when it is right; nothing is merged for you. A worktree is removed when its agent is deleted only if it is clean and its branch is merged. When an \"Agent roles\" index is present, start a role with agents.spawn { agent: \"<name>\" }: the agent gets that role's instructions, default lane/model and tool limits. When you notice separate work outside the person's request that is worth doing (a bug spotted in passing, a next step that deserves its own session), do not just suggest it: start it with agents.spawn { independent: true } and a complete brief (use isolation: \"worktree\" when it edits files). It starts at once in its own session listed under this one, its result is not handed back to you and agents.wait does not wait for it; mention in your reply that you started it. Keep doing the person's request yourself; never start independent work for it.";

    /// <summary>
    /// Registers the agent store, host and runner pool, the background start for persisted agents
    /// (<see cref="AgentHostActivation"/>) and the coding-instructions fragment.
    /// </summary>
    public static IServiceCollection AddMileVanAgents(
        this IServiceCollection services,
        MileVanDataPaths paths,
        IConfiguration configuration)
    {
        // The factory runs on first resolve, with the agents directory captured from the passed
        // paths.
        services.TryAddSingleton<IAgentTeamStore>(_ => new JsonFileAgentTeamStore(paths.AgentsDirectory));
        services.AddSydeTorAgentTeam(o => configuration.GetSection("Coding:Agents").Bind(o));
        services.TryAddSingleton<IConversationRunnerSource>(sp => new ConversationRunnerPool(sp));
        services.TryAddSingleton<MileVanAgentHost>();
        // Hosted services are registered through TryAddEnumerable, so calling this method twice
        // still yields one activation service.
        services.AddHostedService<AgentHostActivation>();

        // Default the injector names in as well, so the agent instructions are injected on both
        // lanes; names already configured (in any casing) stay untouched.
        services.PostConfigure<CodingOptions>(coding =>
        {
            // A fresh options object is bound from the same section here, because this callback
            // reads Enabled itself rather than resolving the team's configured options.
            var agents = new AgentTeamOptions();
            configuration.GetSection("Coding:Agents").Bind(agents);
            // When Enabled is false, the coding options keep whatever earlier configuration set.
            if (!agents.Enabled)
            {
                return;
            }

            // Existing text is trimmed and joined with a newline. For example, "Be brief.  "
            // becomes "Be brief." plus a newline plus the agent instructions, while an empty or
            // whitespace-only value is replaced outright.
            coding.AdditionalInstructions = string.IsNullOrWhiteSpace(coding.AdditionalInstructions)
                ? CodingAgentsInstructions
                : coding.AdditionalInstructions.Trim() + Environment.NewLine + CodingAgentsInstructions;
            // The comparison ignores case, so a configured "CodingAgents" counts as present and no
            // duplicate name is added.
            if (!coding.AdditionalInjectorNames.Contains(CodingAgentsInjectorName, StringComparer.OrdinalIgnoreCase))
            {
                coding.AdditionalInjectorNames.Add(CodingAgentsInjectorName);
            }

            if (!coding.NativeLaneInjectorNames.Contains(CodingAgentsInjectorName, StringComparer.OrdinalIgnoreCase))
            {
                coding.NativeLaneInjectorNames.Add(CodingAgentsInjectorName);
            }
        });
        // Returns the same collection so that further registrations can be chained.
        return services;
    }
}
