using System.IO;
using System.Text.Json;
using SydeTor.Missions;

namespace MileVan.Hosting;

/// <summary>The production record of which goal owns each scratch checkout. A goal's proof is bound to the
/// directory it was verified in, so we must be able to prove, from disk, that a claimed checkout still belongs
/// to the goal that claims it before trusting that goal's proof — otherwise a second goal could count the first
/// goal's already-verified working tree as its own.
///
/// One file holding the whole set is deliberate rather than one file per checkout: it keeps the lock below as
/// the single point of truth for the read-check-write this has to be. The file is a handful of lines and a cold
/// path, so serializing the two conversations that race to claim the same checkout is precisely the point;
/// sharding it would only slow down the one check that must stay exact.</summary>
public sealed class FileOwnedScratchClaims : IOwnedScratchClaims
{
    /// <summary>
    /// Web defaults write camelCase property names and read them back case-insensitively, so the
    /// file's field names depend on these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly object _gate;

    public FileOwnedScratchClaims(MileVanDataPaths paths)
    {
        _path = Path.Combine(paths.RootDirectory, "owned-claims.json");
        _gate = new object();
    }

    public OwnedScratchClaim? Find(string physicalPath)
    {
        lock (_gate)
        {
            return Read().FirstOrDefault(claim =>
                string.Equals(claim.Path, physicalPath, OwnedScratch.PathComparison));
        }
    }

    /// <summary>
    /// Re-claiming by the same goal and conversation returns true without writing, so the first
    /// ClaimedUtc is kept; any other holder gets false.
    /// </summary>
    public bool TryRecord(OwnedScratchClaim claim)
    {
        lock (_gate)
        {
            var claims = Read();
            var held = claims.FirstOrDefault(c =>
                string.Equals(c.Path, claim.Path, OwnedScratch.PathComparison));
            if (held is not null)
            {
                // The same goal under a different conversation is refused too.
                return held.GoalId == claim.GoalId && held.ConversationId == claim.ConversationId;
            }

            claims.Add(claim);
            Write(claims);
            return true;
        }
    }

    public void Release(string physicalPath)
    {
        lock (_gate)
        {
            var claims = Read();
            // Releasing an unheld path changes nothing and skips the write.
            var removed = claims.RemoveAll(claim =>
                string.Equals(claim.Path, physicalPath, OwnedScratch.PathComparison));
            if (removed > 0)
            {
                Write(claims);
            }
        }
    }

    private List<OwnedScratchClaim> Read()
    {
        // A missing file is an empty set, unlike an unreadable one.
        if (!File.Exists(_path)) return new List<OwnedScratchClaim>();
        List<OwnedScratchClaim> claims;
        try
        {
            // A file holding the JSON literal null also reads as empty.
            claims = JsonSerializer.Deserialize<List<OwnedScratchClaim>>(File.ReadAllText(_path), Json)
                     ?? new List<OwnedScratchClaim>();
        }
        // Fail closed: a file we cannot read is not an empty claim set, it is one we can no longer tell
        // whose checkout each of them name. Treating unreadable as empty would let any goal silently hold
        // a checkout some other goal already proved — exactly what this whole mechanism exists to stop.
        catch (JsonException)
        {
            throw new InvalidDataException(
                "The saved scratch claims are unreadable; no claim can be trusted until the file is repaired.");
        }
        // `claims` read back from our own file, but the file is plain JSON another process or a half-
        // finished Write could leave without these, and `claim.Path` below feeds `OwnedScratch.PathComparison`
        // — which assumes a non-null, absolute path — so an incomplete entry is rejected as unreadable rather
        // than carried forward to be compared later.
        if (claims.Any(claim =>
                claim is null || claim.Path is null || claim.GoalId is null || claim.ConversationId is null
                || claim.ClaimedUtc == default))
        {
            throw new InvalidDataException(
                "The saved scratch claims are incomplete; no claim can be trusted until the file is repaired.");
        }
        return claims;
    }

    private void Write(List<OwnedScratchClaim> claims)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Write to a sibling then move, so a crash mid-write leaves the previous file intact rather than a torn
        // one — and so `Read` above really does have nothing to catch most of the time, only the file the OS
        // itself mangled or another process wrote by hand.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(claims, Json));
            // Permissions are narrowed before the move, so the final path never holds a wider-mode
            // file.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary is gone; this only removes one left by a
            // failed write or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
