namespace SydeTor.Coding.TaskControl;

/// <summary>The state of a selection edit a companion requested.</summary>
/// <param name="RunId">The edit's turn.</param>
/// <param name="State"><c>Running</c>, <c>Ready</c>, <c>Failed</c> or <c>Expired</c>.</param>
/// <param name="Detail">A sentence for the user.</param>
/// <param name="Replacement">The proposed text for the selection, once ready.</param>
/// <param name="Lane">The lane that produced it.</param>
/// <param name="Provider">Its provider.</param>
/// <param name="Model">Its model.</param>
/// <param name="LocalInferenceOnly">Whether the edit was limited to local models.</param>
public sealed record TaskEditorEditResult(
    string RunId,
    string State,
    string Detail,
    string? Replacement,
    string? Lane,
    string? Provider,
    string? Model,
    bool LocalInferenceOnly);
