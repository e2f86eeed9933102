using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.Processes;

namespace SydeTor.Coding.Ide;

/// <summary>
/// The identity of a set of folders as they stand now: each one's physical path (links resolved), whether it
/// exists and as what, and when it was created. A folder removed and made again, or a link pointed
/// elsewhere, gives another identity under the same spelling.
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
                .Append(info.Exists ? info.CreationTimeUtc.Ticks : 0).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
