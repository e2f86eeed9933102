using System.Net.Sockets;
using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// Locator for the native secret-storage helper bundled inside
/// Lanverel Code.app on Apple platforms.
/// </summary>
public static class MacVaultBridge
{
    /// <summary>Relative helper path inside the app bundle contents folder.</summary>
    public const string RelativeHelperPath = "Resources/MileVanBridge/milevan";

    /// <summary>
    /// Determine whether the given Lanverel Code executable or directory is
    /// located inside an app bundle and return that bundle's Contents directory path.
    /// </summary>
    /// <param name="executableOrDirectory">A path that points to either a Lanverel Code executable file or a directory; the directory and its ancestors are searched.</param>
    /// <returns>The filesystem path to the bundle's `Contents` directory if the path is inside a `.app/Contents` structure, otherwise `null`.</returns>
    public static string? ContentsDirectory(string executableOrDirectory)
    {
        // A path that is not an existing file is treated as a directory, so a missing executable
        // path is searched from itself upward.
        var directory = new DirectoryInfo(Path.GetFullPath(File.Exists(executableOrDirectory)
            ? Path.GetDirectoryName(executableOrDirectory)!
            : executableOrDirectory));

        while (directory is not null)
        {
            // Ordinal match on "Contents" under a "*.app" parent; the nearest such ancestor wins.
            if (directory.Name == "Contents" && (directory.Parent?.Name.EndsWith(".app", StringComparison.Ordinal) ?? false))
                return directory.FullName;
            directory = directory.Parent;
        }

        return null;
    }

    public static string? BundledHelper(string executableOrDirectory)
    {
        var contents = ContentsDirectory(executableOrDirectory);
        return contents is null ? null : Path.Combine(contents, RelativeHelperPath);
    }

    /// <summary>Confirms the application's Info.plist and main executable are
    /// real non-link files inside the expected bundle and that the executable
    /// is the one Info.plist names.</summary>
    public static bool IsOwnedAppExecutable(string contents, string executable)
    {
        var info = Path.Combine(contents, "Info.plist");
        if (!IsUnlinkedOwnedFile(contents, info)) return false;
        var name = AppleBundleExecutable.Read(info);
        // The name must be one plain file-name segment, so it cannot climb out of MacOS or point
        // elsewhere.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || Path.IsPathRooted(name) || name.IndexOfAny(['/', '\\']) >= 0) return false;
        // Ordinal comparison of full paths, so a case or form difference fails.
        return string.Equals(Path.GetFullPath(executable), Path.Combine(contents, "MacOS", name), StringComparison.Ordinal)
            && IsUnlinkedOwnedFile(contents, executable);
    }

    internal static bool IsUnlinkedOwnedFile(string contents, string file)
    {
        try
        {
            var baseFull = Path.GetFullPath(contents);
            var relative = Path.GetRelativePath(baseFull, Path.GetFullPath(file));
            // The file must lie strictly below the Contents directory and exist.
            if (relative is "." or ".." || Path.IsPathRooted(relative) || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file)) return false;
            // The bundle directory and Contents itself must not be links, otherwise the whole tree
            // could be redirected.
            if ((File.GetAttributes(Path.GetDirectoryName(baseFull)!) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(baseFull) & FileAttributes.ReparsePoint) != 0) return false;
            var cursor = baseFull;
            // Every segment down to the file is checked, so a linked directory anywhere on the
            // path fails.
            foreach (var part in relative.Split(Path.DirectorySeparatorChar))
            {
                cursor = Path.Combine(cursor, part);
                if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public static IOsKeyStore CreateHelperKeyStore(MileVanDataPaths paths)
    {
        var contents = ContentsDirectory(Environment.ProcessPath ?? AppContext.BaseDirectory);
        // Outside an app bundle no helper exists, so secrets fall back to a store that keeps
        // nothing.
        if (contents is null) return new NoOpKeyStore();

        // A peer is accepted only if it is the bundle's own executable and the socket's peer
        // process is that executable with the stated process id.
        return new BrokeredKeyStore(paths.RootDirectory,
            (socket, endpoint) => IsOwnedAppExecutable(contents, endpoint.ExecutablePath)
                && KeyStoreBrokerProtocol.IsPeerExecutable(socket, endpoint.ExecutablePath, endpoint.ProcessId));
    }

    public static Func<Socket, bool> HelperPeerPolicy(string helper) => socket =>
    {
        // Exact lexical path comparison, no canonicalisation.
        var contents = ContentsDirectory(helper);
        return contents is not null
            && IsUnlinkedOwnedFile(contents, helper)
            && string.Equals(Path.GetFullPath(helper), Path.Combine(contents, RelativeHelperPath.Replace('/', Path.DirectorySeparatorChar)), StringComparison.Ordinal)
            && KeyStoreBrokerProtocol.IsPeerExecutable(socket, helper);
    };
}
