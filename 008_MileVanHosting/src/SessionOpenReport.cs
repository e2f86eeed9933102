using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileVan.Hosting;

/// <summary>The typed outcome of a headless switch, usable from tests and coverage tooling.</summary>
public sealed record SessionOpenReport
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Null values are left out of
    /// the output, and FromJson uses the same options so the two round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Conversation that was opened.</summary>
    public required string ConversationId { get; init; }

    /// <summary>Process entry to the first headless processor instruction.</summary>
    public double ProcessStartMs { get; init; }

    /// <summary>SQLite catalog listing latency.</summary>
    public double ListRecentMs { get; init; }

    /// <summary>Catalog entries returned for complete metadata and durable actions.</summary>
    public int SessionsListed { get; init; }

    /// <summary>Recent JSONL load, render, and placement latency.</summary>
    public double TranscriptLoadMs { get; init; }

    /// <summary>Complete transcript messages rendered for the selected session.</summary>
    public int TranscriptMessages { get; init; }

    /// <summary>Heavy input-history load and placement latency.</summary>
    public double HistoryLoadMs { get; init; }

    /// <summary>History entries retained for navigation.</summary>
    public int HistoryEntries { get; init; }

    /// <summary>Private worktree-checkpoint restore validation and setup latency.</summary>
    public double CheckpointRestoreMs { get; init; }

    /// <summary>Resume, legacy, missing, or invalid checkpoint classification.</summary>
    public string CheckpointStatus { get; init; } = "";

    /// <summary>The interactive instant after which ordinary typing is enabled.</summary>
    public double TotalMs { get; init; }

    /// <summary>GC-managed heap after a forced collection, including retained session state.</summary>
    public double RetainedHeapMb { get; init; }

    /// <summary>Resident process memory after restore and render.</summary>
    public double WorkingSetMb { get; init; }

    /// <summary>Serialize this evidence record for persistence or machine comparison.</summary>
    public string ToJson()
    {
        // Numeric fields are always written, including zero. Only null values are omitted.
        return JsonSerializer.Serialize(this, Json);
    }

    /// <summary>Deserialize evidence produced by <see cref="ToJson"/>.</summary>
    public static SessionOpenReport FromJson(string json)
    {
        // ConversationId is required, so input without it makes deserialization throw. The literal
        // JSON null yields null despite the null-forgiving operator.
        return JsonSerializer.Deserialize<SessionOpenReport>(json, Json)!;
    }
}
