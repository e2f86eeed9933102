using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.Processes;

namespace SydeTor.Coding.Goals;

/// <summary>The rules that move a coding goal between two profiles.</summary>
public static class CodingGoalTransferPolicy
{
    /// <summary>
    /// The identity of a profile folder: the SHA-256 (lowercase hex) of its physical path, so two
    /// spellings of one folder give one digest and no path is stored in a goal.
    /// </summary>
    public static string ProfileDigest(string profileRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileRoot);
        var path = PhysicalPathIdentity.Resolve(profileRoot);
        if (OperatingSystem.IsWindows()) path = path.ToUpperInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
    }
}
