/*
 * Keeps an append-only audit log of routing events as one JSON object per line, and caches every
 * entry in memory after the first load, all under a single lock. AppendAsync and QueryAsync both
 * go through LoadLocked. It reads the JSON Lines file once, or else migrates an older whole-array
 * file, sets aside corrupt input, and rewrites the file when pruning or migration changed
 * anything. Retention runs in PruneLocked: rows whose kind is in the control-plane set age out
 * after seven years, and all other rows age out after thirty days or once there are more than
 * 25,000 of them. CompactLocked is the only full rewrite; ordinary appends add a single line.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting.Llm;

/// <summary>JSON file-backed routing & budget audit log.</summary>
/// <remarks>
/// Control-plane gate transitions are retained for seven years; other high-volume observability
/// rows retain the most recent thirty days and at most 25,000 rows. Age is evaluated hourly so
/// every append does not copy the log, and row pruning performs a hysteresis compaction to avoid
/// rewriting thousands of rows on each additional row. The file holds one JSON entry per line;
/// a legacy JSON array file is migrated on first load.
/// </remarks>
public sealed class JsonLlmRoutingAuditStore : ILlmRoutingAuditStore
{
    /// <summary>
    /// Pruning trims high-volume rows back to this count, but AppendAsync only forces a prune once
    /// the count exceeds this plus CompactionSlack. With 27,501 such rows, one rewrite drops 2,501
    /// of them instead of rewriting the file on every append past 25,000.
    /// </summary>
    private const int MaxHighVolumeRows = 25_000;
    private const int CompactionSlack = 2_500;
    private static readonly TimeSpan HighVolumeRetention = TimeSpan.FromDays(30);
    /// <summary>
    /// 365 * 7 days ignores leap days, so this is 2,555 days.
    /// </summary>
    private static readonly TimeSpan ControlPlaneRetention = TimeSpan.FromDays(365 * 7);
    private static readonly TimeSpan AgeCheckInterval = TimeSpan.FromHours(1);
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);
    /// <summary>
    /// Entries whose EventKind is in this set, compared ignoring case, get the long retention and
    /// are never counted toward or removed by the row cap.
    /// </summary>
    private static readonly HashSet<string> ControlPlaneKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "control-requested",
        "preference-changed",
        "preference-cleared",
        "automation-changed",
        "policy-changed",
        "optimization-run",
        "benchmark-run",
        "recovery-run",
    };

    private readonly string _path;
    private readonly string _legacyPath;
    private readonly object _lock = new();
    /// <summary>
    /// Null until the first LoadLocked; afterwards it is the only copy that queries read, so
    /// changes made to the file by other processes are not picked up.
    /// </summary>
    private List<LlmRoutingAuditEntry>? _entries;
    /// <summary>
    /// Count of cached entries outside the control-plane set, kept in step by AppendAsync and
    /// recomputed by LoadLocked and PruneLocked.
    /// </summary>
    private int _highVolumeRows;
    /// <summary>
    /// Starts at DateTime.MinValue but is set by the prune that every first load runs, and is moved
    /// an hour ahead on each prune whether or not that prune removed anything.
    /// </summary>
    private DateTime _nextAgeCheckUtc;

    public JsonLlmRoutingAuditStore(MileVanDataPaths paths)
    {
        _legacyPath = paths.RoutingAuditPath;
        // The live store sits beside the legacy path with a .jsonl extension, so audit.json
        // becomes audit.jsonl.
        _path = Path.ChangeExtension(paths.RoutingAuditPath, ".jsonl");
    }

    public Task AppendAsync(LlmRoutingAuditEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        lock (_lock)
        {
            var entries = LoadLocked();
            entries.Add(entry);

            // Only this increment is needed per append; PruneLocked does the full recount.
            if (!ControlPlaneKinds.Contains(entry.EventKind))
                _highVolumeRows++;
            if (_highVolumeRows > MaxHighVolumeRows + CompactionSlack
                    || DateTime.UtcNow >= _nextAgeCheckUtc)
            {
                // A byte-identical rewrite is not fresh durable state. Retention therefore only
                // mutates the active JSONL file when it actually removes an expired or overflow row.
                if (PruneLocked(entries))
                {
                    // The new entry is already in the list, so the rewrite persists it, and the
                    // single-line append below must be skipped or the entry would be written
                    // twice.
                    CompactLocked(entries);
                    return Task.CompletedTask;
                }
            }

            // Reached when no prune was due or a prune removed nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, JsonSerializer.Serialize(entry) + "\n", Utf8NoBom);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<LlmRoutingAuditEntry>> QueryAsync(
        LlmRoutingAuditQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        lock (_lock)
        {
            var entries = LoadLocked()
                .Where(entry => Matches(entry, query))
                .OrderByDescending(entry => entry.OccurredAtUtc)
                .ToList();
            // Example: FunctionTypes {a, b}, LimitPerFunction 2 and Limit 3 keep the two newest
            // rows of each function and re-sort those four newest first, and the final Take
            // returns three. Entries with no function type group under the empty string.
            if (query.FunctionTypes is { Count: > 0 } && query.LimitPerFunction is > 0)
            {
                entries = entries
                    .GroupBy(entry => entry.FunctionType ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .SelectMany(group => group.Take(query.LimitPerFunction.Value))
                    .OrderByDescending(entry => entry.OccurredAtUtc)
                    .ToList();
            }

            // A Limit of zero or less still returns up to one row.
            return Task.FromResult<IReadOnlyList<LlmRoutingAuditEntry>>(
                entries.Take(Math.Max(1, query.Limit)).ToList());
        }
    }

    private static bool Matches(LlmRoutingAuditEntry entry, LlmRoutingAuditQuery query)
    {
        if (!IsFilterMatch(query.AuditId, entry.AuditId)) return false;
        if (!IsFilterMatch(query.CorrelationId, entry.CorrelationId)) return false;
        if (!IsFilterMatch(query.SessionId, entry.SessionId)) return false;
        if (!IsFilterMatch(query.TurnId, entry.TurnId)) return false;
        if (!IsFilterMatch(query.Actor, entry.Actor)) return false;
        if (!IsFilterMatch(query.Trigger, entry.Trigger)) return false;
        if (!IsFilterMatch(query.FunctionType, entry.FunctionType)) return false;
        if (!IsFilterMatch(query.EventKind, entry.EventKind)) return false;
        if (query.FunctionTypes is { Count: > 0 } && !query.FunctionTypes.Contains(
                entry.FunctionType ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            return false;
        if (query.EventKinds is { Count: > 0 } && !query.EventKinds.Contains(
                entry.EventKind, StringComparer.OrdinalIgnoreCase))
            return false;
        if (query.SinceUtc is { } since && entry.OccurredAtUtc < since) return false;

        return true;
    }

    /// <summary>
    /// A blank filter matches every value; a non-blank filter never matches a null value and
    /// otherwise compares ignoring case.
    /// </summary>
    internal static bool IsFilterMatch(string? filter, string? value) =>
        string.IsNullOrWhiteSpace(filter)
        || string.Equals(filter, value, StringComparison.OrdinalIgnoreCase);

    private List<LlmRoutingAuditEntry> LoadLocked()
    {
        if (_entries is not null) return _entries;

        var entries = new List<LlmRoutingAuditEntry>();
        var migratedLegacy = false;
        try
        {
            if (File.Exists(_path))
            {
                var quarantineCorrupt = false;
                foreach (var line in File.ReadLines(_path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    try
                    {
                        // A line that deserializes to null, such as the literal null, counts as
                        // corrupt just like one that fails to parse; either way the valid lines
                        // around it are kept.
                        if (JsonSerializer.Deserialize<LlmRoutingAuditEntry>(line) is { } entry)
                            entries.Add(entry);
                        else
                            quarantineCorrupt = true;
                    }
                    catch (JsonException)
                    {
                        // Preserve a corrupt line for diagnosis rather than refusing to start.
                        quarantineCorrupt = true;
                    }
                }

                // The whole file is first copied aside with its corrupt lines. The flag then
                // reuses the migration path, so the rewrite below drops those lines from the live
                // file.
                if (quarantineCorrupt)
                {
                    TryCopyAside(_path);
                    migratedLegacy = true;
                }
            }
            else if (File.Exists(_legacyPath))
            {
                entries.AddRange(JsonSerializer.Deserialize<List<LlmRoutingAuditEntry>>(
                    File.ReadAllText(_legacyPath)) ?? []);
                // The legacy array is sorted by time because overflow pruning removes from the
                // front of the list, which makes it take the oldest rows first.
                entries = entries.OrderBy(entry => entry.OccurredAtUtc).ToList();
                migratedLegacy = true;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A read or parse failure here discards everything loaded so far and moves the failing
            // file aside. The store is left empty, and its next append starts a new file.
            TryQuarantine(File.Exists(_path) ? _path : _legacyPath);
            entries.Clear();
        }

        _entries = entries;
        _highVolumeRows = entries.Count(entry => !ControlPlaneKinds.Contains(entry.EventKind));

        // Never overwrite the original until the JSON Lines store has been written successfully.
        if (PruneLocked(entries) || migratedLegacy)
        {
            try
            {
                CompactLocked(entries);
                // Reached only after CompactLocked returned without throwing, so the legacy file
                // is deleted only once its contents exist in the new file.
                if (File.Exists(_legacyPath) && File.Exists(_path))
                    File.Delete(_legacyPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The valid snapshot remains loaded; a later append retries compaction.
            }
        }

        return _entries;
    }

    private static void TryCopyAside(string path)
    {
        try
        {
            // The name carries the UTC time to the second and copying does not overwrite, so a
            // second copy within the same second fails and is ignored.
            File.Copy(path, path + $".corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}", overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The live file and valid entries remain usable.
        }
    }

    private static void TryQuarantine(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Move(path, path + $".corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}", overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A recreated valid file can coexist with a quarantined sibling.
        }
    }

    /// <summary>
    /// Returns true only when at least one row was removed; the caller decides whether to rewrite
    /// the file.
    /// </summary>
    private bool PruneLocked(List<LlmRoutingAuditEntry> entries)
    {
        var now = DateTime.UtcNow;
        _nextAgeCheckUtc = now + AgeCheckInterval;
        var removed = entries.RemoveAll(entry => entry.OccurredAtUtc
            < now - (ControlPlaneKinds.Contains(entry.EventKind)
                ? ControlPlaneRetention
                : HighVolumeRetention));

        // Example: 25,003 high-volume rows give an overflow of 3. The loop below then drops the
        // first three such rows in list order and keeps every control-plane row in place.
        var overflow = entries.Count(entry => !ControlPlaneKinds.Contains(entry.EventKind))
            - MaxHighVolumeRows;
        if (overflow > 0)
        {
            var retained = new List<LlmRoutingAuditEntry>(entries.Count - overflow);
            foreach (var entry in entries)
            {
                if (overflow > 0 && !ControlPlaneKinds.Contains(entry.EventKind))
                {
                    overflow--;
                    removed++;
                    continue;
                }
                retained.Add(entry);
            }

            entries.Clear();
            entries.AddRange(retained);
        }

        _highVolumeRows = entries.Count(entry => !ControlPlaneKinds.Contains(entry.EventKind));
        return removed > 0;
    }

    /// <summary>
    /// Writes the whole list to a temporary sibling and then replaces the live file with it, so an
    /// interrupted write leaves the previous file intact.
    /// </summary>
    private void CompactLocked(List<LlmRoutingAuditEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        using (var writer = new StreamWriter(tmp, append: false, encoding: Utf8NoBom))
        {
            foreach (var entry in entries)
            {
                writer.Write(JsonSerializer.Serialize(entry));
                writer.Write('\n');
            }
        }

        File.Move(tmp, _path, overwrite: true);
    }
}
