/*
 * Keeps the settings status text shown to the user, and stores each settings file as one JSON
 * object guarded by advisory locks on a sibling .lock file. Readers either read the bytes directly
 * or take a shared read lease. A writer takes an exclusive lease, re-reads the current bytes and
 * can compare their SHA-256 revision. It then applies the edit, writes a temp file and swaps it
 * in, keeping the old bytes in a .replace-backup file. A thread-static set marks paths whose
 * writer runs on this thread, so reads nested inside that write skip the lease they would block
 * on. While any backup file remains, reads throw until it is dealt with.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace MileVan.Hosting.Settings;

/// <summary>
/// Document-safe settings activation. Every console reads through the same
/// advisory leases; a complete swap retains the replaced file in a same-directory
/// recovery backup if its visible cleanup fails after publication. An interrupted
/// swap is reconciled before the next reader or writer acts.
/// </summary>
public sealed class SettingsActivation
{
    /// <summary>
    /// Set by ReportFailureAsync and cleared by RequestReload; volatile so a Message read on
    /// another thread sees the latest write.
    /// </summary>
    private volatile string? _failure;
    public event Action? ReloadRequested;
    /// <summary>
    /// The failure is cleared before the event fires, so a handler that reports a new failure
    /// synchronously keeps that failure.
    /// </summary>
    public void RequestReload() { _failure = null; ReloadRequested?.Invoke(); }
    public bool AppliesWhenIdle { get; set; }
    /// <summary>Records that saved settings could not be applied; <see cref="Message"/> tells it until the next reload request.</summary>
    public Task ReportFailureAsync(string message, string details)
    {
        // Only the first line of details is kept, trimmed of any trailing carriage return; for
        // example details "x\n at y" yields message, a newline, then "x".
        _failure = string.IsNullOrWhiteSpace(details) ? message : message + Environment.NewLine + details.Split('\n')[0].Trim();
        return Task.CompletedTask;
    }
    /// <summary>
    /// A recorded failure takes precedence; otherwise the wording depends on AppliesWhenIdle.
    /// </summary>
    public string Message => _failure ?? (AppliesWhenIdle
        ? "Saved. Runtime changes apply automatically after active work and queued messages finish."
        : "Saved. Runtime changes apply when the repository is reopened (or the console restarts).");
}

/// <summary>Shared byte-snapshot JSON persistence. All settings writers use this serializer.</summary>
internal static class SettingsJsonFile
{
    /// <summary>
    /// Six waits doubling from 10 ms, so a transient sharing error is retried at most six times,
    /// about 630 ms of sleeping in total, before it propagates.
    /// </summary>
    private static readonly int[] TransientSharingRetryDelaysMs = [10, 20, 40, 80, 160, 320];
    /// <summary>
    /// Web defaults give camelCase property names; case-insensitive binding lets differently cased
    /// keys still map.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, PropertyNameCaseInsensitive = true };
    // Tracked as the OWNING console write in progress rather than by holding the shared Lease.
    [ThreadStatic] private static HashSet<string>? _ownedWriterPaths;
    /// <summary>
    /// Puts the full path in this thread's set for the lifetime of a Mutate; on Windows the paths
    /// compare case-insensitively, like its file system.
    /// </summary>
    private sealed class WriterLeaseScope : IDisposable
    {
        private readonly string _path;
        public WriterLeaseScope(string path)
        {
            _path = Path.GetFullPath(path);
            var owned = _ownedWriterPaths ??= new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            owned.Add(_path);
        }
        public void Dispose() => _ownedWriterPaths!.Remove(_path);
    }
    /// <summary>
    /// Reads without taking a lease up front; a missing file yields an empty object.
    /// </summary>
    internal static JsonObject Read(string path) => ParseSnapshot(ReadSnapshot(path));
    private static JsonObject ParseSnapshot(byte[]? bytes)
    {
        // Null means the file does not exist, which reads as empty settings rather than an error.
        if (bytes is null) return new();
        using var stream = new MemoryStream(bytes);
        using var reader = new StreamReader(stream);
        // JSON that parses to an array or scalar is rejected, and so is a literal null, because
        // the cast yields null.
        return JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? throw new InvalidDataException("Settings must be a JSON object.");
    }
    internal static string Revision(string path) => Revision(ReadSnapshot(path));
    /// <summary>
    /// The literal "missing" is distinct from any hex hash, so Mutate treats deletion as a change
    /// just like an edit.
    /// </summary>
    private static string Revision(byte[]? bytes) => bytes is null ? "missing" : Convert.ToHexString(SHA256.HashData(bytes));
    private static byte[]? ReadSnapshot(string path, bool leaseHeld = false)
    {
        // A writer on THIS thread already holds the lease (via Lease).
        // ReadLease would contend with its own thread's exclusive share;
        // reading directly also lets the post-publish final check
        // observe the in-progress publish instead of hanging.
        if (!leaseHeld && _ownedWriterPaths is { Count: > 0 } owned && owned.Contains(Path.GetFullPath(path))) leaseHeld = true;
        // Fast path: with no backup files, a direct read that finds the file is returned without
        // any lease; only a missing file falls through.
        bool recoverable;
        if ((recoverable = RecoveryFiles(path).Any()) is false) if (ReadBytes(path) is { } directSnapshot) return directSnapshot;
        // Without a writer, re-check through the cross-process lease (acts as
        // the "publish complete" barrier).
        if (!leaseHeld && Directory.Exists(Path.GetDirectoryName(path)))
        {
            using var _ = ReadLease(path);
            // The recursive call passes leaseHeld, so it cannot lease again; under the lease it
            // either returns the bytes or null, or throws if backups exist.
            return ReadSnapshot(path, true);
        }
        if (recoverable) throw new InvalidDataException($"Settings replacement needs recovery. Preserve '{path}' and its .replace-backup files before retrying.");
        // A file that is still missing under the lease, or whose directory is gone, reads as null.
        return null;
    }
    /// <summary>
    /// The pattern matches names such as path.&lt;guid&gt;.tmp.replace-backup, which is how Mutate
    /// names its backup.
    /// </summary>
    private static IEnumerable<string> RecoveryFiles(string path) => !Directory.Exists(Path.GetDirectoryName(path))
        ? Array.Empty<string>() : Directory.EnumerateFiles(Path.GetDirectoryName(path)!, Path.GetFileName(path) + ".*.replace-backup");
    private static byte[]? ReadBytes(string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets this read proceed while another handle writes
                // or replaces the file.
                using var snapshot = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var memory = new MemoryStream();
                snapshot.CopyTo(memory);
                return memory.ToArray();
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (Exception error) when (CanRetryTransientSharing(error, attempt))
            {
                // attempt indexes the delay table; CanRetryTransientSharing stops before the index
                // passes the end, and the exception then propagates.
                Thread.Sleep(TransientSharingRetryDelaysMs[attempt]);
            }
        }
    }
    /// <summary>Pure read for a complete stored document; shared locking prevents a reader from mistaking a critical swap's missing window or a writer's JSON stream for an empty/corrupt one.</summary>
    internal static T UnderReadLease<T>(string path, Func<JsonObject, T> read)
    {
        // The directory must exist so that ReadLease can create its .lock file there.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var _ = ReadLease(path);
        // Reading under the shared lease means no writer holding the exclusive lease can be
        // mid-swap.
        return read(ParseSnapshot(ReadSnapshot(path, true)));
    }

    /// <summary>Atomic whole-object edit using a short-lived cross-process lease.</summary>
    internal static T Mutate<T>(string path, Func<JsonObject, T> edit, string? revision = null, Action<string, string, string>? replaceExisting = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None excludes other writers and every read lease, in this process and others,
        // for the whole read, edit and swap.
        using var _ = Lease(path);
        // From here, reads of path on this thread, for example inside edit, bypass ReadLease,
        // which would otherwise wait ten seconds on this exclusive lease and then throw.
        using var __ = new WriterLeaseScope(path);
        var snapshot = ReadSnapshot(path, true);
        // A caller that passes the revision it read earlier gets optimistic concurrency: any byte
        // change or deletion since then aborts before edit runs.
        if (revision is not null && Revision(snapshot) != revision) throw new InvalidOperationException("Settings changed or were deleted. Read them again before saving.");
        var root = ParseSnapshot(snapshot);
        var result = edit(root);
        // Temp and backup share a random suffix in the settings directory, so concurrent writers
        // do not collide and RecoveryFiles can find the backup.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var backup = temp + ".replace-backup";
        var recoveryRequired = false;
        try
        {
            File.WriteAllText(temp, root.ToJsonString(Json), System.Text.Encoding.UTF8);
            // A file that was missing is moved into place; an existing one is replaced, with its
            // old bytes kept in backup.
            try { ReplaceSnapshot(temp, path, backup, snapshot is not null, replaceExisting); }
            catch (Exception replaceFailure) when (File.Exists(backup))
            {
                try
                {
                    // The backup is used for recovery only if it holds exactly the bytes this
                    // write started from.
                    if (snapshot is null || !snapshot.AsSpan().SequenceEqual(ReadBytes(backup)))
                        throw new IOException("The recovery snapshot does not match the write baseline.");
                    var current = ReadBytes(path);
                    // If the swap left no file at path, the backup is restored; if path still
                    // holds the baseline, the backup is redundant and deleted; any other content
                    // is left in place.
                    if (current is null) File.Move(backup, path);
                    else if (snapshot.AsSpan().SequenceEqual(current)) File.Delete(backup);
                    else throw new IOException("Another snapshot occupies the settings name; it was preserved.");
                }
                catch (Exception recoveryFailure)
                {
                    // Keeps the temp file out of the finally cleanup, since the message asks the
                    // user to preserve it.
                    recoveryRequired = true;
                    throw new IOException($"Settings replacement could not be recovered. Preserve '{path}', '{backup}' and '{temp}'; reload before another edit.", new AggregateException(replaceFailure, recoveryFailure));
                }
                // Even after a successful recovery the replace failure is rethrown, so the caller
                // learns the edit was not saved.
                throw;
            }
            // A backup left behind would make every later read throw, so a failure to delete it is
            // reported rather than ignored.
            try { if (File.Exists(backup)) File.Delete(backup); }
            catch (Exception cleanupFailure) when (cleanupFailure is IOException or UnauthorizedAccessException)
            { throw new IOException($"Settings were replaced but recovery cleanup failed. Preserve '{path}' and '{backup}' before retrying.", cleanupFailure); }
        }
        finally { if (!recoveryRequired && File.Exists(temp)) File.Delete(temp); }
        return result;
    }
    private static bool IsTransientSharing(Exception error) =>
        (error is IOException io && SydeTor.Abstractions.Storage.TransientFileLock.IsSharingViolation(io)) ||
        (error is UnauthorizedAccessException && (error.HResult & 0xFFFF) == 5);
    private static bool CanRetryTransientSharing(Exception error, int attempt) =>
        IsTransientSharing(error) && attempt < TransientSharingRetryDelaysMs.Length;
    private static void ReplaceSnapshot(string temporary, string path, string backup, bool existed, Action<string, string, string>? replaceExisting)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // existed comes from the snapshot taken under the lease; a Move without overwrite
                // fails if a file has appeared at path since then.
                if (!existed) File.Move(temporary, path);
                else if (replaceExisting is not null) replaceExisting(temporary, path, backup);
                else File.Replace(temporary, path, backup);
                return;
            }
            catch (Exception error) when (CanRetryTransientSharing(error, attempt))
            {
                Thread.Sleep(TransientSharingRetryDelaysMs[attempt]);
            }
        }
    }
    /// <summary>
    /// Polls every 25 ms for up to 10 seconds, after which the IOException propagates. The returned
    /// stream is the lease, and disposing it releases the lease.
    /// </summary>
    internal static FileStream Lease(string path)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
        }
    }
    private static FileStream ReadLease(string path)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // Read access with ReadWrite sharing lets many readers hold the lock together, while
            // the writer's FileShare.None refuses them and they refuse it.
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
        }
    }
    /// <summary>
    /// Case-insensitive lookup returning the first match; the result is null both when the key is
    /// absent and when its value is JSON null.
    /// </summary>
    internal static JsonNode? Get(JsonObject root, string key) => root.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
    internal static void Set(JsonObject root, string key, JsonNode? value)
    {
        // Reusing the existing key's casing avoids adding a second, differently cased property;
        // the value is deep-cloned because a JsonNode can have only one parent.
        var existing = root.Select(p => p.Key).FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? key;
        root[existing] = value?.DeepClone();
    }
    internal static void Merge(JsonObject root, JsonObject changes)
    {
        // Objects present on both sides merge recursively, while anything else, null included,
        // overwrites; for example merging {"a":{"b":1}} into {"A":{"c":2}} yields
        // {"A":{"c":2,"b":1}}.
        foreach (var pair in changes)
            if (pair.Value is JsonObject nestedChanges && Get(root, pair.Key) is JsonObject current) Merge(current, nestedChanges);
            else Set(root, pair.Key, pair.Value);
    }
}
