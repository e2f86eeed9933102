/*
 * Stores repo-memory proposals as one indented JSON file per proposal id, using version numbers to
 * detect conflicting updates. AddAsync stamps version 1 and the timestamps. SetStatusAsync
 * rewrites a proposal only when the caller's expected version matches, and it bumps the version by
 * one. Both writers go through WithLockAsync, which pairs an in-process semaphore per directory
 * with an exclusive ".lock" file, so processes sharing the directory also take turns. GetAsync and
 * ListAsync take no lock: Write replaces files by rename, and Read turns missing, unreadable or
 * malformed files into null.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Coding.Memory;

namespace MileVan.Hosting.Memory;

/// <summary>
/// A private, machine-local store of proposed remembered facts. Each proposal
/// lives in its own file and is written through an atomic rename, so a crash
/// midway leaves the prior version intact rather than a torn one.
/// </summary>
public sealed class FileRepoMemoryProposalStore : IRepoMemoryProposalStore
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading; the converter
    /// writes enums as their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Upper bound on ListAsync results, applied after filtering and sorting.
    /// </summary>
    private const int MaxListed = 500;

    /// <summary>
    /// Shared by every instance in the process and keyed by full path ignoring case, so two stores
    /// on the same directory share one semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _directory;
    private readonly SemaphoreSlim _gate;
    private readonly TimeProvider _time;

    public FileRepoMemoryProposalStore(string directory, TimeProvider? time = null)
    {
        // Normalizing to a full path makes relative and absolute spellings of one directory map to
        // the same gate key.
        _directory = Path.GetFullPath(directory);
        _gate = Gates.GetOrAdd(_directory, _ => new SemaphoreSlim(1, 1));
        _time = time ?? TimeProvider.System;
    }

    public FileRepoMemoryProposalStore(MileVanDataPaths paths, TimeProvider? time = null)
        : this(paths.RepoMemoryProposalsDirectory, time)
    {
    }

    public async Task<RepoMemoryProposal> AddAsync(RepoMemoryProposal proposal, CancellationToken ct = default)
    {
        // Version 0 marks an unsaved proposal; any other value is rejected before touching disk.
        if (proposal.Version != 0)
        {
            throw new ArgumentException("A new proposal must have version 0.", nameof(proposal));
        }

        var now = _time.GetUtcNow();
        var stored = proposal with
        {
            Version = 1,
            CreatedAt = proposal.CreatedAt == default ? now : proposal.CreatedAt,
            UpdatedAt = now,
        };
        await WithLockAsync(() =>
        {
            var path = PathFor(stored.Id);
            // The existence check runs inside the lock, so of two adds with the same Id only the
            // first writes and the second throws.
            if (File.Exists(path))
            {
                throw new InvalidOperationException("Proposal id already exists.");
            }

            Write(path, stored);
            // WithLockAsync is generic, so a dummy result is returned.
            return Task.FromResult(0);
        }, ct).ConfigureAwait(false);
        return stored;
    }

    public Task<RepoMemoryProposal?> GetAsync(Guid id, CancellationToken ct = default)
        => Task.Run(() => Read(PathFor(id)), ct);

    public Task<IReadOnlyList<RepoMemoryProposal>> ListAsync(string? repositoryRoot, bool includeClosed, CancellationToken ct = default)
        => Task.Run<IReadOnlyList<RepoMemoryProposal>>(() =>
        {
            if (!Directory.Exists(_directory))
            {
                return Array.Empty<RepoMemoryProposal>();
            }

            // Every file is parsed before filtering, and OfType drops files that Read turned into
            // null. Sorting is newest CreatedAt first with Id breaking ties, and Take runs after
            // sorting, so the 500 newest matching proposals are returned.
            return Directory.EnumerateFiles(_directory, "*.json")
                .Select(Read)
                .OfType<RepoMemoryProposal>()
                .Where(p => repositoryRoot is null || RepoMemoryProposals.SameRoot(p.RepositoryRoot, repositoryRoot))
                .Where(p => includeClosed || p.Status == RepoMemoryProposalStatus.Proposed)
                .OrderByDescending(p => p.CreatedAt)
                .ThenBy(p => p.Id)
                .Take(MaxListed)
                .ToList();
        }, ct);

    public Task<RepoMemoryProposal?> SetStatusAsync(Guid id, long expectedVersion, RepoMemoryProposalStatus status,
        string? reason, CancellationToken ct = default)
        => WithLockAsync(() =>
        {
            var path = PathFor(id);
            var current = Read(path);
            // A missing proposal and a stale version both yield null. Example: with version 1
            // stored, a caller passing 1 writes version 2, and a second caller still passing 1
            // then gets null.
            if (current is null || current.Version != expectedVersion)
            {
                return Task.FromResult<RepoMemoryProposal?>(null);
            }

            var updated = current with
            {
                Status = status,
                StatusReason = reason,
                UpdatedAt = _time.GetUtcNow(),
                Version = current.Version + 1,
            };
            Write(path, updated);
            return Task.FromResult<RepoMemoryProposal?>(updated);
        }, ct);

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private string PathFor(Guid id) => Path.Combine(_directory, id.ToString("N") + ".json");

    private static RepoMemoryProposal? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var bytes = File.ReadAllBytes(path);
            return JsonSerializer.Deserialize<RepoMemoryProposal>(bytes, Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void Write(string path, RepoMemoryProposal proposal)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix keeps concurrent temp files apart, and placing the temp file beside the
        // target keeps the move on one volume.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(proposal, Json));
        // Retries up to 80 times at 25 ms, about 2 seconds; a failure on attempt 80 no longer
        // matches the filter and propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException)
                                       && attempt < 80)
            {
                // Windows does not always release the target within the same
                // instant its last handle closes.
                Thread.Sleep(25);
            }
        }
    }

    private async Task<T> WithLockAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // The in-process gate is taken first; if cancellation fires while waiting, WaitAsync
        // throws before the try, so nothing is released.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_directory);
            // Uses the wall clock, not _time, so an injected TimeProvider does not affect this
            // 10-second deadline. Once the deadline passes, the next IOException propagates.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
            FileStream? fileLock = null;
            while (fileLock is null)
            {
                try
                {
                    // FileShare.None makes this open fail while any other handle holds the file,
                    // which is what excludes other processes.
                    fileLock = new FileStream(Path.Combine(_directory, ".lock"), FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(40, ct).ConfigureAwait(false);
                }
            }

            // The lock file handle closes when the action finishes or throws, before the semaphore
            // is released in finally.
            using (fileLock)
            {
                return await action().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
