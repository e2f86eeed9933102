namespace SydeTor.Coding.Projects;

/// <summary>The app library: the folder new apps go in and its entries.</summary>
public sealed record CodingAppLibrary(string? AppsFolder, IReadOnlyList<CodingAppProject> Apps);
