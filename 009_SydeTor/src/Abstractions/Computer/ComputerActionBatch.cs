namespace SydeTor.Abstractions.Computer;

/// <summary>Actions to run in order on the surface and observation they were planned against.</summary>
public sealed record ComputerActionBatch(
    string SessionId,
    string SurfaceId,
    string ObservationId,
    IReadOnlyList<ComputerAction> Actions);
