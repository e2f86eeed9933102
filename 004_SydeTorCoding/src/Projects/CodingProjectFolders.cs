namespace SydeTor.Coding.Projects;

/// <summary>A project folder the person worked in that is not in the app library.</summary>
public sealed record CodingProjectFolder(string Name, string Root);

/// <summary>Finds the project folders to offer beside the app library.</summary>
public static class CodingProjectFolders
{
    /// <summary>
    /// <paramref name="repositories"/> (most recent first) once each, less those in <paramref name="library"/>
    /// and those inside <paramref name="excluded"/> (MileVan's own task and chat folders).
    /// </summary>
    public static IReadOnlyList<CodingProjectFolder> List(CodingAppLibrary library, IEnumerable<string> repositories, IEnumerable<string> excluded)
    {
        var skip = excluded.Select(CodingAppPaths.Normalize).ToArray();
        var seen = new List<string>();
        foreach (var repository in repositories)
        {
            if (string.IsNullOrWhiteSpace(repository)) continue;
            var root = CodingAppPaths.Normalize(repository);
            if (seen.Any(s => CodingAppPaths.Same(s, root)) || library.Apps.Any(a => CodingAppPaths.Same(a.Root, root)) ||
                skip.Any(folder => CodingAppPaths.Same(folder, root) ||
                    root.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, CodingAppPaths.Comparison)))
                continue;
            seen.Add(root);
        }
        return seen.Select(root => new CodingProjectFolder(Path.GetFileName(root) is { Length: > 0 } name ? name : root, root)).ToArray();
    }
}
