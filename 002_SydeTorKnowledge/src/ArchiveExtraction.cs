using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace SydeTor.Knowledge;

/// <summary>Stable locator in an extraction tree.</summary>
public sealed record ArchiveMemberLocation(int Entry, string Name, string Sha256);

/// <summary>One supported document retained from an archive.</summary>
public sealed record ArchiveEvidenceMember(IReadOnlyList<ArchiveMemberLocation> Location, byte[] Bytes)
{
    /// <summary>
    /// Location must not be empty; its last entry is the innermost member, which gives the name and
    /// hash.
    /// </summary>
    public string Name => Location[^1].Name;
    public string Sha256 => Location[^1].Sha256;
    public string Locator => JsonSerializer.Serialize(Location);
}
