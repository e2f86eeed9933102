using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using System.Text.Json;

namespace MileVan.Hosting.Llm;

/// <summary>A file-JSON <see cref="ILlmUsageTracker"/> — one row per provider request in the usage file, so the spend is visible and auditable without a database.</summary>
public sealed class JsonLlmUsageTracker : ILlmUsageTracker
{
    // Rolling cap on retained usage rows; the file is rewritten (not appended) on every record, so
    // an unbounded file would grow the O(n)-per-call rewrite forever.
    private const int MaxRecords = 5000;

    // Rows older than this window are trimmed on each write.
    private static readonly TimeSpan Retention = TimeSpan.FromDays(90);

    private readonly MileVanDataPaths _paths;
    private readonly ILogger<JsonLlmUsageTracker>? _logger;
    private List<LlmUsageRecord>? _records;
    private readonly object _lock = new();

    /// <summary>A JSON-file usage tracker at the given data paths.</summary>
    public JsonLlmUsageTracker(MileVanDataPaths paths, ILogger<JsonLlmUsageTracker>? logger = null)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task TrackUsageAsync(LlmUsageRecord record)
    {
        // The lock only serializes the load, modify and save sequence within this one instance.
        lock (_lock)
        {
            var records = LoadLocked();
            // Inserting at index 0 keeps the list newest-first, which the count trim in
            // PruneLocked and the Take in GetRecentUsageAsync both rely on.
            records.Insert(0, Sanitize(record));
            PruneLocked(records);
            if (ReferenceEquals(records, _records))
                SaveLocked(records);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<List<LlmUsageRecord>> GetRecentUsageAsync(string? functionType = null, int limit = 100)
    {
        lock (_lock)
        {
            IEnumerable<LlmUsageRecord> query = LoadLocked();
            if (!string.IsNullOrWhiteSpace(functionType))
                query = query.Where(r => string.Equals(r.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));
            // The list is newest-first, so this returns the latest matching rows. A zero or
            // negative limit yields an empty list.
            return Task.FromResult(query.Take(limit).ToList());
        }
    }

    /// <inheritdoc />
    public Task<LlmCostSummary> GetCostSummaryAsync(string? functionType = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        lock (_lock)
        {
            IEnumerable<LlmUsageRecord> query = LoadLocked();
            if (!string.IsNullOrWhiteSpace(functionType))
                query = query.Where(r => string.Equals(r.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));
            if (startDate is { } start) query = query.Where(r => r.RequestTimestamp >= start);
            if (endDate is { } end) query = query.Where(r => r.RequestTimestamp <= end);

            var records = query.ToList();
            // Null function or model names fold into "" because dictionary keys can't be null.
            // With no dates given, the range reports DateTime.MinValue to now.
            var summary = new LlmCostSummary
            {
                TotalCost = records.Sum(r => r.EstimatedCost),
                TotalRequests = records.Count,
                TotalTokens = records.Sum(r => r.TotalTokens),
                StartDate = startDate ?? DateTime.MinValue,
                EndDate = endDate ?? DateTime.UtcNow,
                CostByFunction = records.GroupBy(r => r.FunctionType ?? "").ToDictionary(g => g.Key, g => g.Sum(r => r.EstimatedCost)),
                RequestsByFunction = records.GroupBy(r => r.FunctionType ?? "").ToDictionary(g => g.Key, g => g.Count()),
                CostByModel = records.GroupBy(r => r.Model ?? "").ToDictionary(g => g.Key, g => g.Sum(r => r.EstimatedCost)),
                TokensByModel = records.GroupBy(r => r.Model ?? "").ToDictionary(g => g.Key, g => g.Sum(r => r.TotalTokens)),
            };
            return Task.FromResult(summary);
        }
    }

    /// <inheritdoc />
    public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(TimeSpan period, string groupBy = "function") =>
        GetCostBreakdownAsync(DateTime.UtcNow - period, DateTime.UtcNow, groupBy);

    /// <inheritdoc />
    public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(DateTime startDate, DateTime endDate, string groupBy = "function")
    {
        lock (_lock)
        {
            var records = LoadLocked()
                .Where(r => r.RequestTimestamp >= startDate && r.RequestTimestamp <= endDate)
                .ToList();

            // The match is exact and case-sensitive, so any value other than "model", "Model"
            // included, groups by function. Every group has at least one row, so the averages
            // never divide by zero.
            var breakdown = records.GroupBy(r => groupBy == "model" ? r.Model : r.FunctionType)
                .Select(g => new LlmCostBreakdown
                {
                    Category = g.Key,
                    TotalCost = g.Sum(r => r.EstimatedCost),
                    RequestCount = g.Count(),
                    TotalTokens = g.Sum(r => r.TotalTokens),
                    AverageCostPerRequest = g.Any() ? g.Average(r => r.EstimatedCost) : 0,
                    AverageTokensPerRequest = g.Any() ? (decimal)g.Average(r => r.TotalTokens) : 0,
                    PeriodStart = startDate,
                    PeriodEnd = endDate,
                })
                .ToList();
            return Task.FromResult(breakdown);
        }
    }

    // Keep cost-accounting metadata only; prompt and response bodies are not stored in the
    // usage ledger.
    private static LlmUsageRecord Sanitize(LlmUsageRecord record)
    {
        // The text fields are cleared on the caller's instance itself.
        if (record.PromptText is null && record.ResponseText is null)
            return record;
        record.PromptText = null;
        record.ResponseText = null;
        return record;
    }

    // Loads the usage file once and keeps it in memory; missing or corrupt files read as empty.
    private List<LlmUsageRecord> LoadLocked()
    {
        // Queries run over this shared list, so they must be materialized while the lock is still
        // held.
        if (_records is not null)
            return _records;
        try
        {
            _records = File.Exists(_paths.UsagePath)
                ? JsonSerializer.Deserialize<List<LlmUsageRecord>>(File.ReadAllText(_paths.UsagePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Quarantine unreadable usage state rather than failing every accounted provider call.
            Quarantine(ex);
            // If the file could not be moved aside, leave it in place uncached so a later call
            // retries the read and no save replaces it.
            if (File.Exists(_paths.UsagePath))
                return [];
            // Caching the empty list stops every later call from retrying the bad file. The next
            // save writes a fresh usage file.
            _records = [];
        }
        return _records;
    }

    private void Quarantine(Exception reason)
    {
        // The name has one-second resolution. With overwrite off, a second quarantine within that
        // second throws IOException, which is logged below.
        var name = _paths.UsagePath + $".corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
        try
        {
            if (File.Exists(_paths.UsagePath)) File.Move(_paths.UsagePath, name, overwrite: false);
            _logger?.LogWarning(reason,
                "The LLM usage file was unreadable; moved it to {Quarantine} and started a new one.", name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "The LLM usage file was unreadable and could not be moved aside.");
        }
    }

    // Keeps the usage window bounded in both age and count; records arrive newest-first.
    private static void PruneLocked(List<LlmUsageRecord> records)
    {
        var cutoff = DateTime.UtcNow - Retention;
        // DateTime comparison ignores Kind, so stored timestamps are compared as if they were UTC.
        records.RemoveAll(r => r.RequestTimestamp < cutoff);
        // The oldest rows sit at the tail. For example, with 5003 rows, indices 5000 to 5002 are
        // dropped.
        if (records.Count > MaxRecords)
            records.RemoveRange(MaxRecords, records.Count - MaxRecords);
    }

    private void SaveLocked(List<LlmUsageRecord> records)
    {
        // Write to a sibling temp file then move it over the usage file, so a crash mid-save
        // can't truncate the whole usage history.
        var temp = _paths.UsagePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(records));
        File.Move(temp, _paths.UsagePath, overwrite: true);
    }
}
