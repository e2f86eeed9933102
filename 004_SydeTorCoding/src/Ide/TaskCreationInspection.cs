namespace SydeTor.Coding.Ide;

/// <summary>An existing checkout inspected for a task, with the identity it was checked under; no task is made from it.</summary>
public sealed record TaskCreationInspection(TaskCreationCheckout Checkout);
