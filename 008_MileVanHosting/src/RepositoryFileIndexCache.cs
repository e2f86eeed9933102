/*
 * Stores one repository file-index snapshot per key as a JSON file in a "repository-file-index"
 * folder under the resolved data root. Reads and commits both hold an exclusive "write.lease" file
 * before touching a snapshot, which serialises access across windows and processes. Commits use
 * optimistic concurrency: the write happens only when the stored revision equals the caller's
 * expected revision, and old files are pruned afterwards. A stored snapshot that fails validation
 * reads as absent, and a new one that fails validation is refused.
 */
using System.Text.Json;
using SydeTor.Abstractions.Processes;
using SydeTor.Abstractions.IO;
using SydeTor.Abstractions.Scheduling;
using SydeTor.Coding.RepositorySearch;

namespace MileVan.Hosting;

public sealed class RepositoryFileIndexCache : IRepositoryFileIndexCache
{
    /// <summary>
    /// Stored files larger than 40 MiB are treated as missing rather than parsed.
    /// </summary>
    private const int MaxCacheFileBytes = 40 * 1024 * 1024;
    private const int RetainedIndexes = 12;
    private const string Suffix = ".file-index.json";
    /// <summary>
    /// MaxDepth 12 limits how deeply nested a stored JSON document may be before deserialising
    /// fails.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 12 };

    public RepositoryFileIndexCache(MileVanDataPaths paths) =>
        Root = Path.Combine(PhysicalPathIdentity.Resolve(paths.RootDirectory), "repository-file-index");

    public string Root { get; }

    public async Task<RepositoryIndexSnapshot?> ReadAsync(string key, CancellationToken ct)
    {
        var path = CachePath(key);
        // CachePath runs first, so a malformed key still throws; if nothing was ever cached, the
        // result is null without creating the folder or a lease.
        if (!Directory.Exists(Root))
            return null;
        using var _ = await AcquireAsync(ct).ConfigureAwait(false);
        return Read(path, key);
    }

    public async Task<bool> TryCommitAsync(RepositoryIndexSnapshot snapshot, string expectedRevision, CancellationToken ct)
    {
        var key = snapshot.Source.Key;
        var path = CachePath(key);
        // Validation happens before the lease is taken, so an invalid snapshot throws instead of
        // being written.
        if (!IsValid(snapshot, key))
            throw new InvalidDataException("The repository index could not be saved.");
        Directory.CreateDirectory(Root);
        using var _ = await AcquireAsync(ct).ConfigureAwait(false);
        // A missing or invalid stored file gives a null revision, so the write proceeds only if
        // expectedRevision matches the stored value exactly; any mismatch returns false and leaves
        // the file untouched.
        if (Read(path, key)?.Revision != expectedRevision)
            return false;
        ct.ThrowIfCancellationRequested();
        AtomicJsonFile.Write(path, snapshot, Json, 8);
        // Pruning runs while the lease is still held; its I/O failures are swallowed, so a
        // successful write still returns true.
        TryPrune(path);
        return true;
    }

    private string CachePath(string key)
    {
        // Requiring exactly 64 hex digits means the key can't contain separators or "..", which
        // keeps the path inside Root.
        if (!HashIsValid(key)) throw new ArgumentException("Invalid repository index identity.", nameof(key));
        return Path.Combine(Root, key + Suffix);
    }

    private static RepositoryIndexSnapshot? Read(string path, string key)
    {
        try
        {
            var info = new FileInfo(path);
            // Links (reparse points) and oversized files are refused before any bytes are read.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > MaxCacheFileBytes)
                return null;
            var value = AtomicJsonFile.Read<RepositoryIndexSnapshot>(path, Json);
            // Validation also checks that the stored Source.Key equals the requested key, so a
            // file copied under another name is not returned.
            return value is not null && IsValid(value, key) ? value : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// A snapshot is accepted only if the schema is 2 and the revision is a 32-digit "N" Guid. It
    /// may list at most 12,000 files, each with a non-empty path of at most 512 characters, a
    /// 64-hex hash and a length of 0 to 512 KiB. Paths must be unique by ordinal comparison. There
    /// may be no more exclusions than the enum has values, and each exclusion needs a defined
    /// reason, a count of zero or more, and at most 8 examples of at most 4096 characters.
    /// </summary>
    private static bool IsValid(RepositoryIndexSnapshot snapshot, string key) =>
        snapshot.Schema == 2 && Guid.TryParseExact(snapshot.Revision, "N", out _) &&
        snapshot.Source is not null && snapshot.Source.Key == key && HashIsValid(snapshot.InventoryHash) &&
        snapshot.Files is not null && snapshot.Files.Count <= 12_000 && snapshot.Files.All(file => file is not null &&
            file.RelativePath is { Length: > 0 and <= 512 } && HashIsValid(file.Sha256) &&
            file.Length is >= 0 and <= 512L * 1024L) &&
        snapshot.Files.Select(file => file.RelativePath).Distinct(StringComparer.Ordinal).Count() == snapshot.Files.Count &&
        snapshot.Exclusions is not null && snapshot.Exclusions.Count <= Enum.GetValues<RepositoryFileExclusion>().Length &&
        snapshot.Exclusions.All(item => item is not null && Enum.IsDefined(item.Reason) &&
            item.Count >= 0 && item.Examples is { Count: <= 8 } && item.Examples.All(example => example is not null && example.Length <= 4096));

    /// <summary>
    /// Null or any length other than 64 fails, and both upper- and lower-case hex digits pass.
    /// </summary>
    private static bool HashIsValid(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Both callers make sure Root exists first. The lease is retried every 30 ms for about two
    /// seconds, then a TimeoutException is thrown; the caller's using statement releases the lease
    /// by disposing the returned stream.
    /// </summary>
    private async Task<FileStream> AcquireAsync(CancellationToken ct)
    {
        var directory = new DirectoryInfo(Root);
        // A linked folder or lease file would let the lease and snapshots live somewhere other
        // than Root, so both are refused.
        if (directory.LinkTarget is not null || (directory.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("The local file index folder uses a filesystem link.");
        var lockPath = Path.Combine(Root, "write.lease");
        if (new FileInfo(lockPath).LinkTarget is not null) throw new InvalidOperationException("The local file index lease uses a filesystem link.");
        var until = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(2);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var stream = ExclusiveFileLease.TryOpen(lockPath);
            if (stream is not null) return stream;
            if (DateTimeOffset.UtcNow >= until) throw new TimeoutException("Another window is updating the file index. Try again.");
            await Task.Delay(30, ct).ConfigureAwait(false);
        }
    }

    private void TryPrune(string current)
    {
        try
        {
            // The file just committed is exempt from the passes that use this predicate, so
            // pruning can never delete it.
            bool Keep(string path) => path == current;
            // The first two passes work on index files, one with a 30-day age and one with the
            // RetainedIndexes count; the third works on temporary files left beside them, with a
            // one-day age.
            ManagedScratch.PruneFiles(Root, "*" + Suffix, 0, TimeSpan.FromDays(30), Keep);
            ManagedScratch.PruneFiles(Root, "*" + Suffix, RetainedIndexes, TimeSpan.Zero, Keep);
            ManagedScratch.PruneFiles(Root, "*" + Suffix + ".tmp-*", 0, TimeSpan.FromDays(1));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
