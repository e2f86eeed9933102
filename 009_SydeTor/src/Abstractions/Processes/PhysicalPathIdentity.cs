namespace SydeTor.Abstractions.Processes;

/// <summary>
/// The physical identity of a path: its full form with every existing symbolic link on the way resolved, so
/// two spellings of one folder compare equal and a path that runs through a link does not equal itself.
/// </summary>
public static class PhysicalPathIdentity
{
    private const int MaxLinks = 40;

    /// <summary>The full path with the links of every existing component resolved and no trailing separator.</summary>
    public static string Resolve(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        var current = root;
        var links = 0;
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            while (info.Exists && info.LinkTarget is { } target)
            {
                if (++links > MaxLinks) throw new IOException($"Too many symbolic links in '{path}'.");
                current = Path.GetFullPath(target, Path.GetDirectoryName(current) ?? root);
                info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            }
        }

        return current.Length > root.Length ? current.TrimEnd(Path.DirectorySeparatorChar) : current;
    }
}
