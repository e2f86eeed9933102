using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.Processes;

namespace SydeTor.Coding.Ide;

/// <summary>
/// The identity of a set of folders as they stand now: each one's physical path (links resolved), whether it
/// exists and as what, and which file-system object it is (device and inode on Linux, creation time
/// elsewhere). A folder removed and made again, or a link pointed elsewhere, gives another identity under
/// the same spelling; writing files into a folder does not.
/// </summary>
public static class TaskCreationIdentity
{
    /// <summary>A hex SHA-256 over the identities of <paramref name="paths"/>, in order.</summary>
    public static string Capture(params string[] paths)
    {
        var text = new StringBuilder();
        foreach (var path in paths)
        {
            var physical = PhysicalPathIdentity.Resolve(path);
            FileSystemInfo info = Directory.Exists(physical) ? new DirectoryInfo(physical) : new FileInfo(physical);
            var kind = !info.Exists ? "missing" : info is DirectoryInfo ? "directory" : "file";
            text.Append(physical).Append('\0').Append(kind).Append('\0')
                .Append(!info.Exists ? "" : ObjectId(physical) ?? info.CreationTimeUtc.Ticks.ToString()).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// Device and inode through statx on Linux, where a folder's creation time is often its last status
    /// change; null elsewhere or when the call is unavailable.
    /// </summary>
    static string? ObjectId(string path)
    {
        if (!OperatingSystem.IsLinux()) return null;
        var buffer = new byte[256];
        try
        {
            // AT_FDCWD, no flags, STATX_INO; the layout of struct statx is the same on every architecture.
            if (Statx(-100, path, 0, 0x100, buffer) != 0) return null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { return null; }
        return $"{BitConverter.ToUInt32(buffer, 136)}:{BitConverter.ToUInt32(buffer, 140)}:{BitConverter.ToUInt64(buffer, 32)}";
    }

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    static extern int Statx(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, [Out] byte[] buffer);
}
