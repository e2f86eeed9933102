namespace SydeTor.Agent.Communication;

/// <summary>Tells the agent's own replies from the host's status notices.</summary>
public static class GoalMailboxStatus
{
    /// <summary>Whether the reply was written by the working goal's agent.</summary>
    public static bool IsAgentReply(GoalReply reply) => reply.Origin == GoalReplyOrigin.Agent;
}
