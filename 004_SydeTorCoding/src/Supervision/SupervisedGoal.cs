namespace SydeTor.Coding.Supervision;

/// <summary>An adopted goal, bound to its conversation and the digest of its work intent when adopted.</summary>
public sealed record SupervisedGoal(Guid Id, string ConversationId, string WorkIntentDigest)
{
    /// <summary>Same as <see cref="Id"/>.</summary>
    public Guid GoalId => Id;
}
