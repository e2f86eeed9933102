using System.Collections.Concurrent;
using System.Text.Json;
using SydeTor.Coding.Extensions;

namespace MileVan.Hosting.Extensions;

/// <summary>Shared approval file behavior for repository-supplied behavior (Gate 0). UTF-8 JSON of absolute repository roots plus exact SHA-256 of content that can change behavior. Tracked repository files are never trusted merely because they are present.</summary>
public sealed class RepositoryApprovalFile
{
    public sealed record Approval(string Repository, string Sha256, DateTimeOffset ApprovedUtc);

    private sealed class Document
    {
        public List<Approval> Approvals { get; set; } = new();
    }

    // Per-file async gate, so concurrent same-process callers (headless + pilot in one process) are serialized. Cross-process safety
    // comes from the sibling lock file in UpdateAsync.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public RepositoryApprovalFile(string path) => Path = path;

    public string Path { get; }

    public async Task<bool> IsApprovedAsync(string repositoryRoot, string sha256, CancellationToken ct = default)
    {
        var root = CodingHookSource.NormalizeRoot(repositoryRoot);
        var document = await ReadAsync(ct).ConfigureAwait(false);
        // Approval requires both the normalized root and the exact fingerprint; any content change
        // gives a new digest and so counts as not approved.
        return document.Approvals.Any(a => CodingHookSource.RootComparer.Equals(a.Repository, root) && string.Equals(a.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The repository's current approval record, or <see langword="null"/> when it has never been approved / approval was revoked.</summary>
    public async Task<Approval?> GetAsync(string repositoryRoot, CancellationToken ct = default)
    {
        var root = CodingHookSource.NormalizeRoot(repositoryRoot);
        var document = await ReadAsync(ct).ConfigureAwait(false);
        return document.Approvals.FirstOrDefault(a => CodingHookSource.RootComparer.Equals(a.Repository, root));
    }

    public Task ApproveAsync(string repositoryRoot, string sha256, CancellationToken ct = default)
    {
        // The length check accepts any 64 characters, hex or not; stored digests are lowercased
        // while IsApprovedAsync compares ignoring case, so either case matches.
        if (string.IsNullOrWhiteSpace(sha256) || sha256.Length != 64)
            throw new ArgumentException("A SHA-256 hex digest is required.", nameof(sha256));
        var root = CodingHookSource.NormalizeRoot(repositoryRoot);
        return UpdateAsync(d =>
        {
            // Removing every record for the root first keeps at most one approval per repository;
            // approving a new fingerprint replaces the old one rather than adding to it.
            d.Approvals.RemoveAll(a => CodingHookSource.RootComparer.Equals(a.Repository, root));
            d.Approvals.Add(new Approval(root, sha256.ToLowerInvariant(), DateTimeOffset.UtcNow));
        }, ct);
    }

    public Task RevokeAsync(string repositoryRoot, CancellationToken ct = default)
    {
        var root = CodingHookSource.NormalizeRoot(repositoryRoot);
        return UpdateAsync(d => d.Approvals.RemoveAll(a => CodingHookSource.RootComparer.Equals(a.Repository, root)), ct);
    }

    private async Task<Document> ReadAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(Path)) return new Document();
            await using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return (await JsonSerializer.DeserializeAsync<Document>(stream, Json, ct).ConfigureAwait(false)) ?? new Document();
        }
        catch (JsonException) { return new Document(); }   // damaged session state → nothing approved, behavior OFF (fail closed)
        catch (FileNotFoundException) { return new Document(); }
    }

    private async Task UpdateAsync(Action<Document> change, CancellationToken ct)
    {
        // Gates are keyed by path and never removed, so every store instance on the same file
        // shares one semaphore for the life of the process.
        var gate = Gates.GetOrAdd(Path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The lease is taken before reading so the read, change and write form one step across
            // processes; reading first could lose another process's approval.
            await using var lease = await AcquireLeaseAsync(ct).ConfigureAwait(false);
            var document = await ReadAsync(ct).ConfigureAwait(false);
            change(document);
            // A unique temp name beside the target keeps the move on the same volume and stops two
            // writers from sharing one temp file; CreateNew fails rather than reuse a leftover.
            var temp = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, document, Json, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                // Flushing to disk before the rename means a crash leaves either the old file or a
                // complete new one, never a half-written approval list.
                stream.Flush(flushToDisk: true);
            }
            // Replacing by move is what makes the save atomic for readers, which open with
            // FileShare.Delete and so never block it.
            File.Move(temp, Path, overwrite: true);
        }
        finally { gate.Release(); }
    }

    /// <summary>Sibling lock file, FileShare.None, retried briefly across contention. No platform APIs (LockFileEx / flock). Disposal closes the handle and deletes the file (DeleteOnClose), so the lock file never lingers; a contended save retries up to 100 times before failing.</summary>
    private async Task<FileStream> AcquireLeaseAsync(CancellationToken ct)
    {
        var lockPath = Path + ".lock";
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 100)
            {
                // lost the race or the lock file is mid-delete by a concurrent disposer; retry shortly, bounded so a stuck lock
                // file becomes an honest failure instead of an infinite wait
            }
            // With 50 ms between tries and 100 retries, a held lock fails after roughly five
            // seconds; cancellation ends the wait sooner.
            await Task.Delay(50, ct).ConfigureAwait(false);
        }
    }
}
