namespace SydeTor.Coding.Ide;

/// <summary>The checked checkouts a task could borrow, as observed at <paramref name="ObservedAt"/>.</summary>
public sealed record TaskCreationCheckoutInventory(IReadOnlyList<TaskCreationCheckout> Checkouts, DateTimeOffset ObservedAt);
