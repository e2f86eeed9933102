namespace SydeTor.Coding.Projects;

/// <summary>One entry of the app library: a managed app or an added project folder.</summary>
public sealed record CodingAppProject(
    string Id,
    string Name,
    string Description,
    string Root,
    DateTime CreatedUtc,
    CodingProjectKind Kind = CodingProjectKind.ManagedApp);
