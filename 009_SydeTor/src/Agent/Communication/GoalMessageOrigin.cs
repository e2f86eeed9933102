namespace SydeTor.Agent.Communication;

/// <summary>Where a goal message came from.</summary>
/// <param name="Channel">The surface that sent it (for example <c>code-ui</c> or a companion app).</param>
/// <param name="ExternalId">The sender's own id for the message, unique within its channel.</param>
/// <param name="Author">Who wrote it.</param>
public sealed record GoalMessageOrigin(string Channel, string ExternalId, string Author);
