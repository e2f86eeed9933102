namespace SydeTor.Abstractions.Scheduling;

/// <summary>
/// A lease held by keeping a lock file open with no sharing: while one holder, in this process or another,
/// has it open, every other open fails. Disposing the stream gives the lease back.
/// </summary>
public static class ExclusiveFileLease
{
    /// <summary>Opens (creating it when missing) the lock file for exclusive read and write, or null when it is held.</summary>
    public static FileStream? TryOpen(string path)
    {
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) when (File.Exists(path))
        {
            return null;
        }
    }

    /// <summary>Takes the lease, or null when another holder has it.</summary>
    public static IDisposable? TryAcquire(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        return TryOpen(path);
    }
}
