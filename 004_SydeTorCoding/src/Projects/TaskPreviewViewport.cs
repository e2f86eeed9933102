namespace SydeTor.Coding.Projects;

/// <summary>The window size a preview is shown at.</summary>
public enum TaskPreviewViewport
{
    /// <summary>1280 × 800.</summary>
    Desktop = 0,

    /// <summary>390 × 844.</summary>
    Mobile = 1
}
