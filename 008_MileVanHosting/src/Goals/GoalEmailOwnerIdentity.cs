/*
 * Builds a per-profile owner id: the lowercase SHA-256 hex of a random per-user marker joined with
 * the profile root's full path. The marker is created once in the local application-data folder.
 * Creation runs under a named mutex and never overwrites an existing file. The marker is read once
 * per process and cached.
 */
using System.IO;

namespace MileVan.Hosting.Goals;

/// <summary>Ownership discriminator for an equal-release wake. Each runtime has its own durable root and machine marker; a profile migration or copied database must not let a second machine deliver that evidence.</summary>
internal static class GoalEmailOwnerIdentity
{
    /// <summary>
    /// ExecutionAndPublication runs ReadOrCreate at most once per process. Because Lazy with a
    /// factory caches a thrown exception, later calls rethrow the same failure.
    /// </summary>
    private static readonly System.Lazy<string> LocalOwner = new(ReadOrCreate, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    internal static string ForProfile(string root) => Bind(root, LocalOwner.Value);
    /// <summary>
    /// The full path makes relative and absolute spellings of one root bind alike. The newline
    /// keeps the marker and the path apart in the hashed text.
    /// </summary>
    internal static string Bind(string root, string localOwner) => System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(localOwner + "\n" + Path.GetFullPath(root))));

    private static string ReadOrCreate() => ReadOrCreateAt(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SydeTor", "goal-email-owner"));

    internal static string ReadOrCreateAt(string directory)
    {
        // The mutex name is derived from the directory's full path, so each marker directory is
        // guarded by its own mutex.
        var mutexName = "MileVanEmailOwner" + System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(directory))));
        using var mutex = new System.Threading.Mutex(false, mutexName);
        var owned = false;
        try
        {
            // The wait lasts up to ten seconds. An abandoned mutex means its holder exited without
            // releasing it; ownership still passes to this thread, so it counts as owned.
            try { owned = mutex.WaitOne(System.TimeSpan.FromSeconds(10)); }
            catch (System.Threading.AbandonedMutexException) { owned = true; }
            if (!owned) throw new System.IO.IOException("The email execution-owner marker is busy.");
            return ReadOrCreateLocked(directory);
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    private static string ReadOrCreateLocked(string directory)
    {
        // On Unix the directory is created with owner-only permissions.
        if (System.OperatingSystem.IsWindows()) System.IO.Directory.CreateDirectory(directory);
        else System.IO.Directory.CreateDirectory(directory,
            System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite | System.IO.UnixFileMode.UserExecute);
        var path = System.IO.Path.Combine(directory, "owner.id");
        static string Read(string path)
        {
            // A symbolic link or other reparse point is refused rather than followed.
            if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
                throw new System.IO.IOException("The email execution-owner marker must be a local regular file.");
            var value = System.IO.File.ReadAllText(path).Trim();
            // The marker must be exactly 32 hex digits, the Guid "N" form written below. A bad
            // marker is reported and left in place.
            if (value.Length != 32 || value.Any(h => !System.Uri.IsHexDigit(h)))
                throw new System.IO.InvalidDataException("The email execution-owner marker is invalid; it was not replaced.");
            return value;
        }
        if (System.IO.File.Exists(path)) return Read(path);
        var temp = System.IO.Path.Combine(directory, ".owner-" + System.Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew never truncates an existing file. On Unix the temp file is readable and
            // writable by its owner only.
            var options = new System.IO.FileStreamOptions { Mode = System.IO.FileMode.CreateNew, Access = System.IO.FileAccess.Write, Share = System.IO.FileShare.None };
            if (!System.OperatingSystem.IsWindows()) options.UnixCreateMode = System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite;
            using (var stream = new System.IO.FileStream(temp, options))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes(System.Guid.NewGuid().ToString("N")));
                // The contents are flushed to disk before the file is moved into place.
                stream.Flush(true);
            }
            // Protect a competing process that created the same runtime identity first: no blind replace, even under the mutex.
            try { System.IO.File.Move(temp, path, overwrite: false); } catch (System.IO.IOException) when (System.IO.File.Exists(path)) { }
            // The code reads the file back instead of returning the generated value. If another
            // process's move won, both processes then end with the same id.
            return Read(path);
        }
        finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
    }
}
