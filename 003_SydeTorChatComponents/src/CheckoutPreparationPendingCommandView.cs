namespace SydeTor.Chat.Components;

/// <summary>The setup command whose result must be inspected.</summary>
/// <param name="Label">The command's name.</param>
/// <param name="InvocationId">The evidence reference of its run.</param>
/// <param name="CommandRunId">Its run in the task console, when it is still there.</param>
public sealed record CheckoutPreparationPendingCommandView(string Label, string InvocationId, string? CommandRunId = null);
