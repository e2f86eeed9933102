namespace SydeTor.Coding.Projects;

/// <summary>
/// Where an app's run stands: its state, a sentence for the person, its loopback address once it answers, and
/// whether the launch plan it ran had already been seen working (saved launch steps).
/// </summary>
public sealed record CodingAppRunStatus(CodingAppRunState State, string Message, string? Url = null, bool Replayed = false);
