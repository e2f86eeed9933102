namespace SydeTor.Coding;

/// <summary>
/// What a sandboxed agent may not change: files and folders (the host's own settings, credentials and
/// sessions) that the file-writing tools refuse even when they lie inside the workspace.
/// </summary>
public sealed class SandboxOptions
{
    /// <summary>Absolute paths of protected files and folders; a folder protects everything under it.</summary>
    public List<string> ProtectedPaths { get; set; } = [];

    /// <summary>True when <paramref name="fullPath"/> is a protected path or lies under one.</summary>
    public bool Protects(string fullPath)
    {
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
        return ProtectedPaths.Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p))).Any(p =>
            string.Equals(path, p, comparison) || path.StartsWith(p + Path.DirectorySeparatorChar, comparison));
    }
}
