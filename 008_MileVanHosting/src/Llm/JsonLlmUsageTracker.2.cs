/*
 * Keeps an LLM usage ledger as one JSON array that is read lazily into a single cached list and
 * changed in place. Every public method takes the same lock and calls LoadLocked first, so all
 * queries see the latest list and the file is read again only after a failed load. New records go
 * in at index 0, so the list stays newest-first; limits and pruning rely on that order. Each write
 * replaces the ledger file through a temporary file.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting.Llm;

/// <summary>
/// Durable local usage ledger stored at <see cref="MileVanDataPaths.UsagePath"/>.
/// Records are loaded once and kept in memory, so usage survives process restarts.
/// Writes do small synchronous file I/O under a lock.
/// Usage rows carry only token counts, cost and timestamps — prompt/response
/// bodies are stripped and never persisted.
/// </summary>
public sealed class JsonLlmUsageTracker : ILlmUsageTracker
{
    /// <summary>
    /// Records older than this, measured from the current UTC time, are dropped only when a record
    /// is written, never on reads.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(90);
    /// <summary>
    /// Applied after the age cutoff; because the list is newest-first, the entries cut are the
    /// oldest.
    /// </summary>
    private const int MaxRecords = 5000;

    private readonly MileVanDataPaths _paths;
    private readonly object _lock = new();
    /// <summary>
    /// Null until a load succeeds; after that it is the one shared list that every query reads and
    /// TrackUsageAsync changes.
    /// </summary>
    private List<LlmUsageRecord>? _records;

    public JsonLlmUsageTracker(MileVanDataPaths paths)
    {
        _paths = paths;
    }

    public Task TrackUsageAsync(LlmUsageRecord record)
    {
        lock (_lock)
        {
            var all = LoadLocked();
            // Sanitize clears the bodies on the caller's own object before it is stored.
            all.Insert(0, Sanitize(record));
            PruneLocked(all);
            // If saving throws, the record stays in the cached list and reaches disk with the next
            // successful save.
            SaveLocked(all);
        }
        return Task.CompletedTask;
    }

    public Task<List<LlmUsageRecord>> GetRecentUsageAsync(string? functionType = null, int limit = 100)
    {
        lock (_lock)
        {
            IEnumerable<LlmUsageRecord> query = LoadLocked();
            if (!string.IsNullOrWhiteSpace(functionType))
            {
                query = query.Where(r => string.Equals(r.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));
            }
            // Because the list is newest-first, Take returns the latest records; ToList inside the
            // lock gives the caller its own list, and a limit of zero or less gives an empty one.
            return Task.FromResult(query.Take(limit).ToList());
        }
    }

    public Task<LlmCostSummary> GetCostSummaryAsync(string? functionType = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        lock (_lock)
        {
            IEnumerable<LlmUsageRecord> query = LoadLocked();
            if (!string.IsNullOrWhiteSpace(functionType))
            {
                query = query.Where(r => string.Equals(r.FunctionType, functionType, StringComparison.OrdinalIgnoreCase));
            }
            // Both bounds are inclusive; an omitted end date filters nothing and only sets the
            // reported EndDate to now.
            if (startDate.HasValue) query = query.Where(r => r.RequestTimestamp >= startDate.Value);
            if (endDate.HasValue) query = query.Where(r => r.RequestTimestamp <= endDate.Value);

            var filtered = query.ToList();
            return Task.FromResult(new LlmCostSummary
            {
                TotalCost = filtered.Sum(r => r.EstimatedCost),
                TotalRequests = filtered.Count,
                TotalTokens = filtered.Sum(r => (long)r.TotalTokens),
                StartDate = startDate ?? DateTime.MinValue,
                EndDate = endDate ?? DateTime.UtcNow,
            });
        }
    }

    public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(TimeSpan period, string groupBy = "function")
    {
        return GetCostBreakdownAsync(DateTime.UtcNow - period, DateTime.UtcNow, groupBy);
    }

    public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(DateTime startDate, DateTime endDate, string groupBy = "function")
    {
        lock (_lock)
        {
            var filtered = LoadLocked()
                .Where(r => r.RequestTimestamp >= startDate && r.RequestTimestamp <= endDate)
                .ToList();

            return Task.FromResult(filtered
                .GroupBy(r => groupBy == "model" ? r.Model : r.FunctionType)
                .Select(g => new LlmCostBreakdown
                {
                    Category = g.Key,
                    TotalCost = g.Sum(r => r.EstimatedCost),
                    RequestCount = g.Count(),
                    TotalTokens = g.Sum(r => (long)r.TotalTokens),
                    AverageCostPerRequest = g.Any() ? g.Average(r => r.EstimatedCost) : 0m,
                    AverageTokensPerRequest = g.Any() ? (decimal)g.Average(r => r.TotalTokens) : 0m,
                    PeriodStart = startDate,
                    PeriodEnd = endDate,
                })
                .ToList());
        }
    }

    private static LlmUsageRecord Sanitize(LlmUsageRecord record)
    {
        if (record.PromptText == null && record.ResponseText == null) return record;
        record.PromptText = null;
        record.ResponseText = null;
        return record;
    }

    private List<LlmUsageRecord> LoadLocked()
    {
        if (_records != null) return _records;
        try
        {
            // A file holding JSON null deserializes to null and becomes an empty ledger.
            _records = File.Exists(_paths.UsagePath)
                ? JsonSerializer.Deserialize<List<LlmUsageRecord>>(File.ReadAllText(_paths.UsagePath)) ?? new List<LlmUsageRecord>()
                : new List<LlmUsageRecord>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or corrupt file is moved aside before an empty ledger is used, so the
            // next write does not destroy it; if it cannot be moved, the error propagates and the
            // load is retried on the next call.
            if (File.Exists(_paths.UsagePath))
            {
                // The suffix is the UTC time to the millisecond, so repeated failures keep
                // separate copies unless two happen in the same millisecond.
                File.Move(_paths.UsagePath, _paths.UsagePath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
            }
            _records = new List<LlmUsageRecord>();
        }
        return _records;
    }

    private static void PruneLocked(List<LlmUsageRecord> records)
    {
        var cutoff = DateTime.UtcNow - Retention;
        records.RemoveAll(r => r.RequestTimestamp < cutoff);
        if (records.Count > MaxRecords)
        {
            // Example: with 5003 records left after the age cut, indices 5000 to 5002 are removed,
            // the three oldest.
            records.RemoveRange(MaxRecords, records.Count - MaxRecords);
        }
    }

    private void SaveLocked(List<LlmUsageRecord> records)
    {
        var temp = _paths.UsagePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(records));
        // The overwriting move swaps in the new file in one step, so a failure while writing the
        // temp file leaves the previous ledger intact.
        File.Move(temp, _paths.UsagePath, overwrite: true);
    }
}
