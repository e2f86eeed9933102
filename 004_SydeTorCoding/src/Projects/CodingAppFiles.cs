namespace SydeTor.Coding.Projects;

/// <summary>One entry of an app folder listing; <paramref name="RelativePath"/> is relative to the app.</summary>
public sealed record CodingAppFile(string Name, string RelativePath, bool IsDirectory, long Length);

/// <summary>Lists and reads the files of an app folder, never leaving it.</summary>
public static class CodingAppFiles
{
    /// <summary>The largest file shown as text.</summary>
    public const int MaxReadBytes = 512 * 1024;

    /// <summary>The entries of the folder <paramref name="relative"/> under <paramref name="root"/>: folders first, then by name.</summary>
    public static IReadOnlyList<CodingAppFile> List(string root, string relative)
    {
        var folder = new DirectoryInfo(CodingAppPaths.Within(root, relative));
        if (!folder.Exists) throw new DirectoryNotFoundException("This folder is missing.");
        var baseRoot = CodingAppPaths.Normalize(root);
        return folder.EnumerateFileSystemInfos()
            .Where(entry => entry.LinkTarget is null)
            .Select(entry => new CodingAppFile(entry.Name, Path.GetRelativePath(baseRoot, entry.FullName),
                entry is DirectoryInfo, entry is FileInfo file ? file.Length : 0))
            .OrderByDescending(entry => entry.IsDirectory)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>The text of the file <paramref name="relative"/>; a file past <see cref="MaxReadBytes"/> or one holding binary data is refused.</summary>
    public static string Read(string root, string relative)
    {
        var file = new FileInfo(CodingAppPaths.Within(root, relative));
        if (!file.Exists || file.LinkTarget is not null) throw new FileNotFoundException("This file is missing.");
        if (file.Length > MaxReadBytes) throw new InvalidOperationException("This file is too large to show here. Open it in your editor.");
        var bytes = File.ReadAllBytes(file.FullName);
        if (Array.IndexOf(bytes, (byte)0) >= 0) throw new InvalidOperationException("This file is not text. Open it in your editor.");
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
