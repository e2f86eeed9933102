/*
 * Keeps the LLM routing audit log as one JSON array on disk, cached in memory after the first
 * read. Every public call takes the same lock and loads the cache if needed. An append inserts the
 * entry at the front, prunes by age and volume, then rewrites the file. A query filters and sorts
 * the cached list. An unreadable file is moved aside and the log restarts empty.
 */
namespace MileVan.Hosting.Llm;

using SydeTor.Abstractions.LlmRouting;
using System.Text.Json;

public sealed class JsonLlmRoutingAuditStore : ILlmRoutingAuditStore
{
    // Import and performance families can emit an enormous number of rows.
    // Prune them before they dominate audit.json so quality/control events (and
    // therefore per-function model responses) stay readable long-term.
    private const int MaxHighVolumeRows = 25_000;
    /// <summary>
    /// Rows whose kind is not in ControlPlaneKinds are dropped once older than this window; listed
    /// kinds use ControlPlaneRetention instead.
    /// </summary>
    private static readonly TimeSpan HighVolumeRetention = TimeSpan.FromDays(30);
    private static readonly TimeSpan ControlPlaneRetention = TimeSpan.FromDays(365 * 7);
    /// <summary>
    /// Membership here sets both a row's retention window and whether it counts toward
    /// MaxHighVolumeRows; matching ignores case.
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
    private readonly object _lock = new() { };
    /// <summary>
    /// Null until the first LoadLocked; afterwards the same list is returned and mutated in place,
    /// so it must only be touched while holding _lock.
    /// </summary>
    private List<LlmRoutingAuditEntry>? _entries;

    public JsonLlmRoutingAuditStore(MileVanDataPaths paths)
    {
        _path = paths.RoutingAuditPath;
    }

    public Task AppendAsync(LlmRoutingAuditEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_lock)
        {
            List<LlmRoutingAuditEntry> entries = LoadLocked();
            // Index 0 keeps entries appended here newest-first, which lets PruneLocked trim the
            // oldest rows by walking from the end.
            entries.Insert(0, entry);
            // Pruning runs before the save so the written file never holds rows past the age or
            // count limits.
            PruneLocked(entries);
            SaveLocked(entries);
            return Task.CompletedTask;
        }
    }

    public Task<IReadOnlyList<LlmRoutingAuditEntry>> QueryAsync(LlmRoutingAuditQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        lock (_lock)
        {
            IEnumerable<LlmRoutingAuditEntry> results = LoadLocked()
                .Where(entry => Matches(entry, query))
                .OrderByDescending(entry => entry.OccurredAtUtc);
            // Keep any one function from monopolizing the limit (e.g. hundreds
            // of image generations hiding 'respond' quality events).
            if (query.FunctionTypes is { Count: > 0 } && query.LimitPerFunction is { } perFunction && perFunction > 0)
            {
                // Results are already newest-first, so each group keeps its newest rows; with
                // LimitPerFunction 2, each function contributes at most two rows before the
                // overall Limit applies.
                results = results
                    .GroupBy(entry => entry.FunctionType ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .SelectMany(group => group.Take(perFunction))
                    .OrderByDescending(entry => entry.OccurredAtUtc);
            }
            // Math.Max turns a zero or negative Limit into one row rather than none.
            return Task.FromResult<IReadOnlyList<LlmRoutingAuditEntry>>(results
                .Take(Math.Max(1, query.Limit))
                .ToList());
        }
    }

    /// <summary>
    /// A blank scalar filter matches anything (see Equal); an entry with a null FunctionType is
    /// compared as an empty string against the FunctionTypes list.
    /// </summary>
    private static bool Matches(LlmRoutingAuditEntry entry, LlmRoutingAuditQuery query)
    {
        if (!Equal(query.AuditId, entry.AuditId)) return false;
        if (!Equal(query.CorrelationId, entry.CorrelationId)) return false;
        if (!Equal(query.SessionId, entry.SessionId)) return false;
        if (!Equal(query.TurnId, entry.TurnId)) return false;
        if (!Equal(query.Actor, entry.Actor)) return false;
        if (!Equal(query.Trigger, entry.Trigger)) return false;
        if (!Equal(query.FunctionType, entry.FunctionType)) return false;
        if (!Equal(query.EventKind, entry.EventKind)) return false;
        if (query.FunctionTypes is { Count: > 0 } && !query.FunctionTypes.Contains(entry.FunctionType ?? string.Empty, StringComparer.OrdinalIgnoreCase)) return false;
        if (query.EventKinds is { Count: > 0 } && !query.EventKinds.Contains(entry.EventKind, StringComparer.OrdinalIgnoreCase)) return false;
        // The bound is inclusive: an entry stamped exactly at SinceUtc is kept.
        if (query.SinceUtc is { } sinceUtc && entry.OccurredAtUtc < sinceUtc) return false;
        return true;
    }

    private List<LlmRoutingAuditEntry> LoadLocked()
    {
        if (_entries is not null)
        {
            return _entries;
        }
        try
        {
            // A file containing JSON null deserializes to null and becomes an empty list.
            _entries = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<LlmRoutingAuditEntry>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Park the damaged file for inspection and start this session from
            // an empty audit log.
            TryQuarantineCorruptFile();
            _entries = [];
        }
        return _entries;
    }

    private void TryQuarantineCorruptFile()
    {
        try
        {
            if (File.Exists(_path))
            {
                // The UTC timestamp suffix keeps earlier quarantined copies apart; if the move
                // fails, the error is ignored and the log still starts empty.
                File.Move(_path, _path + $".corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}", overwrite: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void PruneLocked(List<LlmRoutingAuditEntry> entries)
    {
        DateTime now = DateTime.UtcNow;
        // For example, a 40-day-old row of an unlisted kind goes because 40 exceeds 30 days, while
        // a 40-day-old policy-changed row stays.
        entries.RemoveAll(entry => entry.OccurredAtUtc < now - (ControlPlaneKinds.Contains(entry.EventKind)
            ? ControlPlaneRetention
            : HighVolumeRetention));
        int highVolume = entries.Count(entry => !ControlPlaneKinds.Contains(entry.EventKind));
        if (highVolume <= MaxHighVolumeRows)
        {
            return;
        }
        // For example, 25,010 high-volume rows give toRemove 10; control-plane rows are never
        // counted or removed here.
        int toRemove = highVolume - MaxHighVolumeRows;
        for (int i = entries.Count - 1; i >= 0 && toRemove > 0; i--)
        {
            if (!ControlPlaneKinds.Contains(entries[i].EventKind))
            {
                entries.RemoveAt(i);
                toRemove--;
            }
        }
    }

    private void SaveLocked(List<LlmRoutingAuditEntry> entries)
    {
        // Writing a temporary file first means the audit path is replaced by a single move rather
        // than rewritten in place.
        string tempPath = _path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(entries));
        File.Move(tempPath, _path, overwrite: true);
    }

    /// <summary>
    /// Compares case-insensitively; a null, empty or whitespace filter counts as no filter.
    /// </summary>
    internal static bool Equal(string? filter, string? value)
        => string.IsNullOrWhiteSpace(filter) || string.Equals(filter, value, StringComparison.OrdinalIgnoreCase);
}
