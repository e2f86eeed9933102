namespace SydeTor.Coding.Projects;

/// <summary>
/// One screenshot of a running preview at <paramref name="Viewport"/>, with the element found at the chosen
/// point when one was chosen.
/// </summary>
public sealed record TaskPreviewFrame(
    TaskPreviewRun Run,
    TaskPreviewViewport Viewport,
    string ObservationId,
    int Width,
    int Height,
    byte[] Png,
    DateTimeOffset CapturedAt,
    string Location,
    TaskPreviewElement? Element);

/// <summary>The element under a chosen point: its tag, accessibility role and accessible label (page text, untrusted).</summary>
public sealed record TaskPreviewElement(string Tag, string Role, string Label);
