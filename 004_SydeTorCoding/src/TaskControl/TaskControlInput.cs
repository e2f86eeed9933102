namespace SydeTor.Coding.TaskControl;

/// <summary>A permission request or question the running turn waits on.</summary>
/// <param name="RequestId">The request to answer.</param>
/// <param name="Kind"><c>permission</c> or <c>question</c>.</param>
/// <param name="Title">The request title or question.</param>
/// <param name="Permissions">The permissions asked for.</param>
/// <param name="Options">The answer choices of a question.</param>
/// <param name="AllowMultiple">Whether several choices may be picked.</param>
/// <param name="AllowFreeText">Whether a written answer is accepted.</param>
/// <param name="Answerable">Whether it can be answered from the companion.</param>
/// <param name="Oversized">Whether it was clipped to fit.</param>
/// <param name="Notice">Why it must be answered elsewhere, when it must.</param>
public sealed record TaskControlInput(
    string RequestId,
    string Kind,
    string Title,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<string> Options,
    bool AllowMultiple,
    bool AllowFreeText,
    bool Answerable,
    bool Oversized,
    string? Notice);
