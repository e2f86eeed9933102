namespace SydeTor.Coding.Projects;

/// <summary>A point, in screenshot pixels, on the capture <paramref name="ObservationId"/>.</summary>
public sealed record TaskPreviewPoint(string ObservationId, double X, double Y);
