using System.Security.Cryptography;
using System.Text;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>Single-user local scope. It contains no HTTP input and is owned by the current OS user.</summary>
public static class MileVanMemoryScope
{
    public const string Tenant = "local";
    public const string Partition = "milevan";

    /// <summary>Returns a stable opaque scope that cannot collide with an authenticated hosted subject.</summary>
    public static MemoryScope ForCurrentUser()
    {
        // Trimmed and lowercased so differences in case or spacing in the account name yield one
        // scope.
        var user = (Environment.UserName ?? "user").Trim().ToLowerInvariant();
        // The fixed prefix separates this hash from other uses of the same name; the first 16 hex
        // characters (64 bits) become the subject, prefixed with "os-".
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("milevan-user\n" + user)))
            .ToLowerInvariant()[..16];
        return new MemoryScope(Tenant, "os-" + digest, Partition);
    }
}
