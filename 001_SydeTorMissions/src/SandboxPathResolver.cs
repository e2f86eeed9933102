namespace SydeTor.Missions;

/// <summary><see cref="ISandboxPathResolver"/> over one workspace folder.</summary>
public sealed class SandboxPathResolver(string root) : ISandboxPathResolver
{
    public string Root { get; } = Path.GetFullPath(root);

    public string Resolve(string path) => Path.GetFullPath(path, Root);

    /// <summary>
    /// The full path with every symbolic link along it replaced by its final target, so two
    /// spellings of one folder compare equal; parts that do not exist are kept as written.
    /// </summary>
    public static string ResolvePhysicalPath(string path)
    {
        var full = Path.GetFullPath(path);
        var rootPart = Path.GetPathRoot(full)!;
        var current = rootPart;
        foreach (var part in full[rootPart.Length..].Split(
                     [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (info.Exists && info.LinkTarget is not null && info.ResolveLinkTarget(returnFinalTarget: true) is { } target)
                current = ResolvePhysicalPath(target.FullName);
        }
        return current;
    }
}
