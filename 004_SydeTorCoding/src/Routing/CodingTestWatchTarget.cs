namespace SydeTor.Coding.Routing;

/// <summary>A file or folder whose changes make test evidence stale.</summary>
public sealed record CodingTestWatchTarget(string Path, bool IsDirectory);
