namespace SydeTor.Coding.TaskControl;

/// <summary>The result of an inline completion request.</summary>
/// <param name="State"><c>completed</c>, <c>held</c>, <c>cancelled</c> or <c>failed</c>.</param>
/// <param name="Completion">The text to insert, when completed.</param>
/// <param name="Model">The model that produced it.</param>
/// <param name="LocalInferenceOnly">Whether only local models were allowed.</param>
/// <param name="Detail">Why there is no completion, when there is none.</param>
public sealed record InlineOutcome(
    string State,
    string? Completion,
    string? Model,
    bool LocalInferenceOnly,
    string? Detail);
