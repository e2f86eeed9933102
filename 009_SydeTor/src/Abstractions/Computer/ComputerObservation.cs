namespace SydeTor.Abstractions.Computer;

/// <summary>
/// One capture of a computer surface. Actions name the observation they were aimed at, so a newer
/// capture makes older ones stale. <paramref name="Width"/> and <paramref name="Height"/> are
/// screenshot pixels; <paramref name="DeviceScaleFactor"/> turns them into surface units.
/// </summary>
public sealed record ComputerObservation(
    string SessionId,
    string SurfaceId,
    string ObservationId,
    string Url,
    DateTimeOffset CapturedAt,
    int Width,
    int Height,
    double DeviceScaleFactor)
{
    /// <summary>The screenshot as base64 PNG.</summary>
    public string? PngBase64 { get; init; }
}
