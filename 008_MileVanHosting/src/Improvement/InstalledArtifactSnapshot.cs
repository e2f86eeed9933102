/*
 * Walks a directory tree with an explicit stack and maps each file's path, relative to root and
 * using forward slashes, to its lowercase hex SHA-256 hash. The result lets two installed trees be
 * compared file by file.
 */
using System.Security.Cryptography;

namespace MileVan.Hosting.Improvement;

internal static class InstalledArtifactSnapshot
{
    public static IReadOnlyDictionary<string, string> Capture(string root)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var directories = new Stack<DirectoryInfo>();
        directories.Push(new DirectoryInfo(root));
        while (directories.TryPop(out var directory))
            foreach (var entry in directory.EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo child)
                {
                    // Linked directories are not pushed, so the walk never follows a directory
                    // link. Files reached through links are still hashed.
                    if (child.LinkTarget is null)
                        directories.Push(child);
                    continue;
                }
                using var stream = new FileStream(entry.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Add throws if two entries produce the same normalized relative path.
                values.Add(Path.GetRelativePath(root, entry.FullName).Replace('\\', '/'), Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
            }
        return values;
    }
}
