namespace SydeTor.Coding.Projects;

/// <summary>
/// A saved browser check: at <paramref name="Viewport"/>, an element with the accessibility role
/// <paramref name="Role"/> and accessible name <paramref name="Name"/> is visible, showing exactly
/// <paramref name="ExactText"/> when that is given.
/// </summary>
public sealed record TaskPreviewCheckDefinition(
    string Title,
    TaskPreviewViewport Viewport,
    string Role,
    string Name,
    string? ExactText);

/// <summary>What one run of a saved check may change: the viewport it runs at.</summary>
public sealed record TaskPreviewCheckOverrides(TaskPreviewViewport? Viewport);

/// <summary>What the preview browser is asked to find.</summary>
public sealed record TaskPreviewCheckAssertion(
    TaskPreviewViewport Viewport,
    string Role,
    string Name,
    string? ExactText);

/// <summary>
/// What the browser found: the page it looked at, whether the element matched and the element's visible text
/// (page text, untrusted).
/// </summary>
public sealed record TaskPreviewCheckObservation(
    TaskPreviewViewport Viewport,
    int Width,
    int Height,
    DateTimeOffset ObservedAt,
    string Location,
    bool Matched,
    string Detail,
    string? Text);
