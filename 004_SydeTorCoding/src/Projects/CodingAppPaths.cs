namespace SydeTor.Coding.Projects;

/// <summary>
/// Path rules for app and project folders: one normalized form, one comparison, and joins that
/// stay inside their root.
/// </summary>
public static class CodingAppPaths
{
    /// <summary>How two folder paths compare: case-insensitive where the file system usually is (macOS, Windows).</summary>
    public static StringComparison Comparison { get; } =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>The full path without trailing separators; a root such as "/" keeps its separator.</summary>
    public static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        return string.Equals(full, Path.GetPathRoot(full), Comparison)
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>Whether two paths name the same folder once normalized.</summary>
    public static bool Same(string left, string right)
        => string.Equals(Normalize(left), Normalize(right), Comparison);

    /// <summary>The trimmed name, checked to be a single folder name.</summary>
    public static string FolderName(string name)
    {
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
            throw new ArgumentException("Enter an app name without path separators.", nameof(name));
        return name;
    }

    /// <summary>Joins a relative path under <paramref name="root"/>; a path that leaves the root is refused.</summary>
    public static string Within(string root, string relativePath)
    {
        var normalizedRoot = Normalize(root);
        var full = Normalize(Path.Combine(normalizedRoot, relativePath));
        var prefix = normalizedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        if (!string.Equals(full, normalizedRoot, Comparison) && !full.StartsWith(prefix, Comparison))
            throw new ArgumentException("The path must stay inside the app folder.", nameof(relativePath));
        return full;
    }
}
