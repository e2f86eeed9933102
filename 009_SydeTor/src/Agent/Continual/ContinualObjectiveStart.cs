namespace SydeTor.Agent.Continual;

/// <summary>What starts an objective; a retried start with the same idempotency key joins the first.</summary>
/// <param name="PartitionKey">The product area that owns the objective.</param>
/// <param name="ConversationId">The conversation it works in.</param>
/// <param name="IdempotencyKey">Identifies one start request across retries.</param>
/// <param name="ExecutorKey">The executor that runs its attempts.</param>
/// <param name="ObjectiveText">The objective in full.</param>
/// <param name="ExecutorPayloadJson">The executor's own saved state.</param>
public sealed record ContinualObjectiveStart(
    string PartitionKey,
    string ConversationId,
    string IdempotencyKey,
    string ExecutorKey,
    string ObjectiveText,
    string? ExecutorPayloadJson = null)
{
    /// <summary>The model the objective starts on, when one was chosen.</summary>
    public string? Model { get; init; }

    /// <summary>Who the objective works for.</summary>
    public ContinualObjectiveAuthority Authority { get; init; } = ContinualObjectiveAuthority.User;
}
