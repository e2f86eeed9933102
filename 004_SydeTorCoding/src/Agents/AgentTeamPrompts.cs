using System.Text;

namespace SydeTor.Coding.Agents;

/// <summary>The texts the team sends: an agent's brief, and the hand-back of finished agents to their parent.</summary>
public static class AgentTeamPrompts
{
    /// <summary>
    /// The first message an agent receives: who it is, its task, where it works, whether it may
    /// start agents of its own, and its role's instructions.
    /// </summary>
    public static string Brief(
        string title, string task, int depth, bool maySpawn,
        AgentWorktree? worktree, AgentDefinition? definition, bool independent)
    {
        var text = new StringBuilder();
        text.Append("You are an agent (\"").Append(title).Append("\", depth ").Append(depth)
            .AppendLine(") started by another conversation. It cannot see this session; your final answer is your report.");
        if (independent)
            text.AppendLine("This is independent follow-up work: your report is kept in your session and not handed back.");
        if (worktree is not null)
            text.Append("Work only in the git worktree ").Append(worktree.WorkingRoot)
                .Append(" on branch ").Append(worktree.Branch)
                .AppendLine(". Commit your changes there; say in your report what you committed and what remains uncommitted.");
        text.AppendLine(maySpawn
            ? "You may start agents of your own with agents.spawn for independent parts."
            : "Do not start agents; do the work yourself.");
        if (definition is not null)
        {
            text.AppendLine().Append("Role: ").AppendLine(definition.Name);
            if (!string.IsNullOrWhiteSpace(definition.Instructions))
                text.AppendLine(definition.Instructions.Trim());
        }
        text.AppendLine().AppendLine("Task:").Append(task.Trim());
        return text.ToString();
    }

    /// <summary>
    /// One message with the reports of the agents that finished, oldest first: each one's title,
    /// id, state, result or error, and its branch when it worked in a worktree.
    /// </summary>
    public static string HandBack(IReadOnlyList<AgentRecord> finished)
    {
        var text = new StringBuilder();
        text.Append(finished.Count == 1 ? "An agent you started has finished." : $"{finished.Count} agents you started have finished.")
            .AppendLine(" Use their reports to continue; check a result before you rely on it.");
        foreach (var agent in finished)
        {
            text.AppendLine().Append("## ").Append(agent.Title).Append(" (").Append(agent.Id).Append(", ")
                .Append(agent.State.ToString().ToLowerInvariant()).AppendLine(")");
            if (agent.Worktree is { } worktree)
                text.Append("Branch ").Append(worktree.Branch).Append(" in ").Append(worktree.Path).Append(": ")
                    .Append(worktree.CommitsAhead).Append(" commit(s)")
                    .AppendLine(worktree.HasUncommittedChanges ? ", uncommitted changes remain." : ", no uncommitted changes.");
            if (!string.IsNullOrWhiteSpace(agent.Error))
                text.Append("Error: ").AppendLine(agent.Error);
            text.AppendLine(string.IsNullOrWhiteSpace(agent.Result) ? "(no report)" : agent.Result.Trim());
        }
        return text.ToString();
    }
}
