namespace MileVan.Hosting.Goals;

/// <summary>
/// Records a partner reply for a goal, registering the outbound delivery it answers in the process.
/// Stable name for the external tool the Hermes bridge projects as
/// <c>swarm.code.goals.record_reply</c>. Carries no credentials: the token rides out-of-band in the
/// <c>X-Lanverel-Admin-Token</c> header.
/// </summary>
/// <param name="MessageId">The partner reply message the Hermes reply persistence assigned.</param>
/// <param name="DeliveryId">The durable outbound delivery identifier from the Hermes reply receipt.</param>
/// <param name="Text">The reply body as the partner received it.</param>
/// <param name="Disposition">How the coding agent treated the reply (<c>Incorporated</c>,
/// <c>NoFinding</c>, or an action/change-request vocabulary member).</param>
public sealed record GoalReplyInput(
    string MessageId,
    string DeliveryId,
    string Text,
    string Disposition = "Incorporated");
