/*
 * Converts transcript entries to and from a flat record that can be saved, and keeps each
 * conversation's plan as one JSON file behind an in-memory cache. `SavedTranscriptEntry.From` maps
 * each known entry type to a kind string. `Restore` reverses that mapping and settles tool calls
 * that were saved while still running. `FileConversationPlanStore` loads plans from disk on a
 * cache miss. It normalizes items on both load and write, and replaces the file by writing a temp
 * file and moving it over the target. Loads, writes and deletes all run under one shared lock, and
 * `Changed` is raised after that lock is released.
 */
#nullable enable annotations

using System.Collections.Concurrent;
using System.Text.Json;
using SydeTor.Coding.Files;
using SydeTor.Coding.Planning;

namespace MileVan.Hosting;

/// <summary>
/// One entry of a saved conversation. Flat and string-kinded, so a restored
/// transcript does not depend on the concrete entry types.
/// </summary>
public sealed record SavedTranscriptEntry
{
    /// <summary><c>user</c>, <c>assistant</c>, <c>tool</c> or <c>notice</c>.</summary>
    public string Kind { get; init; } = "notice";
    public DateTime AtUtc { get; init; }

    /// <summary>User/assistant text, a tool's name, or a notice's message.</summary>
    public string Text { get; init; } = "";

    public IReadOnlyList<CodingAttachment> Attachments { get; init; } = [];

    // assistant
    public string? Reasoning { get; init; }
    public string? Lane { get; init; }
    /// <summary>
    /// Only `From` sets this, and only for user entries; `Restore` reads it back only for the user
    /// kind.
    /// </summary>
    public bool Continuation { get; init; }
    public TimeSpan? Duration { get; init; }

    // tool
    public string? ToolCallId { get; init; }
    public string? InputJson { get; init; }
    public string? Result { get; init; }
    public ToolCallState ToolState { get; init; }

    // notice
    public NoticeKind NoticeKind { get; init; }
    public string? Details { get; init; }

    /// <summary>
    /// Returns null for any entry type other than the four handled, so callers have to skip those
    /// entries.
    /// </summary>
    public static SavedTranscriptEntry? From(TranscriptEntry entry) => entry switch
    {
        UserEntry user => new SavedTranscriptEntry
        {
            Kind = "user",
            AtUtc = user.AtUtc,
            Text = user.Text,
            Continuation = user.IsContinuation,
            Attachments = user.Attachments,
        },
        AssistantEntry assistant => new SavedTranscriptEntry
        {
            Kind = "assistant",
            AtUtc = assistant.AtUtc,
            Text = assistant.Text,
            Reasoning = assistant.Reasoning,
            Lane = assistant.LaneName,
            Duration = assistant.Duration,
        },
        ToolCallEntry tool => new SavedTranscriptEntry
        {
            Kind = "tool",
            AtUtc = tool.AtUtc,
            Text = tool.ToolName,
            ToolCallId = tool.ToolCallId,
            InputJson = tool.InputJson,
            Result = tool.Result,
            ToolState = tool.State,
            Duration = tool.Elapsed,
        },
        NoticeEntry notice => new SavedTranscriptEntry
        {
            Kind = "notice",
            AtUtc = notice.AtUtc,
            Text = notice.Text,
            NoticeKind = notice.Kind,
            Details = notice.Details,
        },
        _ => null,
    };

    public TranscriptEntry Restore()
    {
        // Kinds are compared exactly. Any kind other than user, tool or assistant falls through to
        // a notice, and so does the default "notice".
        if (Kind == "user")
        {
            return new UserEntry { AtUtc = AtUtc, Text = Text, IsContinuation = Continuation, Attachments = Attachments };
        }
        if (Kind == "tool")
        {
            // A missing call id becomes "unknown" and missing input becomes "{}". A call saved as
            // `Running` comes back as `Unknown`. It gets the interruption message only when no
            // result was saved, so a saved result is kept but its state still changes.
            return new ToolCallEntry
            {
                AtUtc = AtUtc,
                ToolCallId = ToolCallId ?? "unknown",
                ToolName = Text,
                InputJson = InputJson ?? "{}",
                Result = Result
                    ?? (ToolState == ToolCallState.Running
                        ? "Outcome unknown: execution was interrupted. Inspect the workspace before retrying."
                        : null),
                State = ToolState == ToolCallState.Running ? ToolCallState.Unknown : ToolState,
                Elapsed = Duration,
            };
        }
        if (Kind == "assistant")
        {
            // Text and reasoning go through the entry's own methods rather than initializers, and
            // reasoning is appended only when it was saved.
            var e = new AssistantEntry { AtUtc = AtUtc, IsStreaming = false, LaneName = Lane, Duration = Duration };
            e.ReplaceText(Text);
            if (Reasoning is not null) { e.AppendReasoning(Reasoning); }
            return e;
        }
        return new NoticeEntry { AtUtc = AtUtc, Kind = NoticeKind, Text = Text, Details = Details };
    }
}

/// <summary>
/// Per-conversation plan persistence. This is a single small JSON document per
/// conversation: a plan is a replaced list, not an append-only log. Writes are
/// atomic (temp file + move) — a torn write can only ever leave the previous plan
/// in place; an unreadable/malformed file → empty plan.
/// </summary>
/// <remarks>
/// <para>The directory is <c>&lt;sessions&gt;/plans/</c>, one file per conversation id.</para>
/// </remarks>
public sealed class FileConversationPlanStore : IConversationPlanStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private MileVanDataPaths _paths;
    /// <summary>
    /// Keys are compared ordinally. Once an id is cached, `GetAsync` serves it from memory and does
    /// not read the file again.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConversationPlan> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// One gate serves every conversation, so loads, writes and deletes for different ids also wait
    /// on each other.
    /// </summary>
    private readonly object _gate = new();

    public FileConversationPlanStore(MileVanDataPaths paths) => _paths = paths;

    public event Action<string, ConversationPlan>? Changed;

    /// <summary>
    /// The id passes through `StorageIds.Validate` before it becomes a file name. For example, id
    /// "abc" maps to `&lt;SessionsDirectory&gt;/plans/abc.json`.
    /// </summary>
    public string PathFor(string conversationId) =>
        Path.Combine(_paths.SessionsDirectory, "plans", StorageIds.Validate(conversationId, "conversationId") + ".json");

    public ValueTask<ConversationPlan> GetAsync(string conversationId, CancellationToken ct = default)
    {
        // The path is built before the cache lookup, so id validation runs on every call,
        // including cache hits.
        var path = PathFor(conversationId);
        if (_cache.TryGetValue(conversationId, out var cached)) { return new ValueTask<ConversationPlan>(cached); }
        lock (_gate)
        {
            // The second lookup inside the lock keeps two callers that missed at the same time
            // from both loading the file.
            if (_cache.TryGetValue(conversationId, out cached)) { return new ValueTask<ConversationPlan>(cached); }
            var loaded = Load(path);
            _cache[conversationId] = loaded;
            return new ValueTask<ConversationPlan>(loaded);
        }
    }

    public ValueTask<ConversationPlan> SetAsync(
        string conversationId, IReadOnlyList<PlanItem> items, CancellationToken ct = default)
    {
        var path = PathFor(conversationId);
        // Every write goes through the same normalization as a load.
        var normalized = ConversationPlanRules.Normalize(items.Select(i => (i.Content, Status: ConversationPlanRules.Format(i.Status))), false).Item1;
        // A null from `Normalize` becomes an empty list. The plan is stamped with the current UTC
        // time.
        var plan = new ConversationPlan(normalized ?? [], DateTime.UtcNow);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The GUID suffix gives the temp file a unique name in the target's own directory, so
            // `CreateNew` does not clash with another write.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, plan, Json);
                    // Flushing to disk before the move means the renamed file already holds the
                    // full contents.
                    stream.Flush(flushToDisk: true);
                }
                SydeTor.Abstractions.Storage.TransientFileLock.Retry(() => File.Move(tmp, path, overwrite: true), true, null);
            }
            finally
            {
                // The temp file is still present here only if serializing or moving threw, so a
                // failed write leaves no stray file.
                if (File.Exists(tmp)) { File.Delete(tmp); }
            }
            // The cache changes only after the file was replaced. If an exception escapes, the
            // cache keeps the previous plan.
            _cache[conversationId] = plan;
        }
        Changed?.Invoke(conversationId, plan);
        return new ValueTask<ConversationPlan>(plan);
    }

    public ValueTask DeleteAsync(string conversationId, CancellationToken ct = default)
    {
        var path = PathFor(conversationId);
        bool hadState;
        lock (_gate)
        {
            // `&&` binds tighter than `||`, and `TryRemove` always runs. For example, a cached
            // plan with `Total` 0 and no file gives false, so no event is raised.
            hadState = _cache.TryRemove(conversationId, out var removed) && removed.Total > 0 || File.Exists(path);
            if (File.Exists(path)) { File.Delete(path); }
        }
        if (hadState) { Changed?.Invoke(conversationId, ConversationPlan.Empty); }
        return ValueTask.CompletedTask;
    }

    // Missing/unreadable/malformed → empty plan.
    private static ConversationPlan Load(string path)
    {
        if (!File.Exists(path)) { return ConversationPlan.Empty; }
        try
        {
            var plan = JsonSerializer.Deserialize<ConversationPlan>(File.ReadAllText(path), Json);
            // A file that deserializes to null, or to a plan with null `Items`, is treated as
            // empty. Otherwise the saved `UpdatedUtc` is kept.
            if (plan?.Items is null) { return ConversationPlan.Empty; }
            // Null items are dropped; the rest is normalized the same way as a write.
            var normalized = ConversationPlanRules.Normalize(plan.Items.Where(i => i is not null).Select(i => (i.Content, Status: ConversationPlanRules.Format(i.Status))), false).Item1;
            return new(normalized ?? [], plan.UpdatedUtc);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return ConversationPlan.Empty;
        }
    }
}
