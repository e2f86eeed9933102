/*
 * Saves, loads and deletes one JSON record per conversation at sessions/jobs/<id>.json, using the
 * web JSON defaults (camel-case names). One lock serializes all three operations within a store
 * instance. Save writes the whole record to a uniquely named temporary file, flushes it to disk
 * and then moves it over the target, so a reader finds either the old record or the new one. The
 * temporary file is deleted if the move does not happen.
 */
using System.Text.Json;
using SydeTor.Abstractions.Storage;
using SydeTor.Coding.Files;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Persists the compact resume record. The full tool transcript lives in the provider
/// transcript JSONL; this store keeps interruption state and the visible work log.
/// </summary>
public sealed class FileConversationJobStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly MileVanDataPaths _paths;
    private readonly object _gate = new();

    public FileConversationJobStore(MileVanDataPaths paths)
    {
        _paths = paths;
    }

    public ConversationJob? Load(string conversationId)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            // A missing file yields null, but a file that deserializes to null, such as the
            // literal null, throws InvalidDataException.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ConversationJob>(File.ReadAllText(path), Json)
                    ?? throw new InvalidDataException("The saved job could not be read.")
                : null;
        }
    }

    public void Save(string conversationId, ConversationJob job)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The GUID keeps two saves from sharing a temp file, and CreateNew fails rather than
            // reuse one that already exists.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, job, Json);
                    stream.Flush(flushToDisk: true);
                }
                TransientFileLock.Retry(() => File.Move(temp, path, overwrite: true));
            }
            finally
            {
                // After a successful move the temp path is gone, so this only removes leftovers
                // from a failed write or move.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }
    }

    public void Delete(string conversationId)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    private string PathFor(string conversationId)
    {
        StorageIds.Validate(conversationId);
        return Path.Combine(_paths.SessionsDirectory, "jobs", conversationId + ".json");
    }
}

public sealed record ConversationJob
{
    public string State { get; init; } = "Idle";
    public string? ActiveLane { get; init; }
    public string? ActiveModel { get; init; }
    public DateTime? StartedUtc { get; init; }
    /// <summary>
    /// A record built without UpdatedUtc is stamped when it is created, which includes
    /// deserializing JSON that lacks the field.
    /// </summary>
    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;
    public string? Request { get; init; }
    public CodingContinuationContext? Continuation { get; init; }
    public IReadOnlyList<CodingAttachment> Attachments { get; init; } = Array.Empty<CodingAttachment>();
    public bool QueuePaused { get; init; }
    public TimeSpan Elapsed { get; init; }
    public int CompletedToolCalls { get; init; }
    public long? ReportedTokens { get; init; }
    public decimal? ReportedCostUsd { get; init; }
    public CodingAcceptanceResult? Acceptance { get; init; }
    public IReadOnlyList<ConversationRunner.QueuedTurn> Queue { get; init; } =
        Array.Empty<ConversationRunner.QueuedTurn>();
    public IReadOnlyList<SavedTranscriptEntry> Entries { get; init; } =
        Array.Empty<SavedTranscriptEntry>();
}
