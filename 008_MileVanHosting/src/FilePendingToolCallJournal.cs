using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

namespace MileVan.Hosting;

/// <summary>The durable journal of calls the model requested that never got a result. One file per conversation,
/// each guarded by the per-conversation lock [FileTaskOwnership.Write] takes before touching that one — the same
/// reasoning as [FileConversationTranscriptStore]: conversations already never contend with each other on disk.
///
/// Append-only JSON lines instead of rewriting one file per call: a turn that requests five tools appends five
/// lines and one more when each starts, rather than rewriting the whole set on every change. The trade-off is
/// that the pending set has to be reconstructed by reading forward rather than loading one set that was already
/// right — [ChatService.LoadPendingOrRequestedToolCallsAsync] is the only reader, which is a transcript-inspection
/// endpoint, so that comparatively cold path is where the reconstruction happens.</summary>
public sealed class FilePendingToolCallJournal : IPendingToolCallJournal
{
    /// <summary>
    /// Null fields are omitted, so Started lines carry only kind, id and time; enums are written by
    /// name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _directory;
    private readonly FileTaskOwnership _ownership;
    /// <summary>
    /// One in-process lock for every conversation this instance handles.
    /// </summary>
    private readonly object _gate = new();

    public FilePendingToolCallJournal(MileVanDataPaths paths)
    {
        _ownership = new FileTaskOwnership(paths);
        _directory = paths.PendingToolCallsDirectory;
        // Created up front so the append in AppendLines never has to.
        Directory.CreateDirectory(_directory);
    }

    public Task RecordRequestedAsync(
        string conversationId,
        IReadOnlyList<PendingToolCall> calls,
        CancellationToken ct = default)
    {
        // Several writers over one file rely on [AppendLines] holding the per-conversation lock for the whole
        // write — a record landing between two of these lines would interleave them.
        if (calls.Count == 0) return Task.CompletedTask;
        // All lines of one request go through one AppendLines call, so they land together under
        // one hold of both locks.
        AppendLines(conversationId, calls.Select(call => JsonSerializer.Serialize(Line.Requested(call), Json)));
        return Task.CompletedTask;
    }

    public Task RecordStartedAsync(string conversationId, string callId, CancellationToken ct = default)
    {
        // The start time is stamped here, not taken from the caller.
        AppendLines(conversationId, new[] { JsonSerializer.Serialize(Line.Started(callId, DateTimeOffset.UtcNow), Json) });
        return Task.CompletedTask;
    }

    // [LoadAsync] reconstructs the pending set by reading forward, and a half-written tail (a crash mid-append)
    // just means that last line fails to parse and is skipped, which is exactly the safe failure this shape
    // exists for: an orphaned start marker reads as an unconfirmable finding, not a lost one.
    private void AppendLines(string conversationId, IEnumerable<string> lines)
    {
        // Shares the body's one per-conversation lock with every other writer that would harm this record on a
        // concurrent rewind — that is the point of taking it, see [FileTaskOwnership.Write]. [ConversationBusySet]
        // only excludes two bodies running the same *turn*, not one turn's appender racing a rewind's clear.
        using var _ = _ownership.Write(conversationId);

        // The ownership lock above is the task's write gate; _gate is what keeps this
        // instance's appends from interleaving.
        lock (_gate)
        {
            // Append creates the file if missing; FileShare.Read lets LoadAsync read during an
            // append but refuses a second writer.
            using var stream = new FileStream(PathFor(conversationId), FileMode.Append, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream);
            foreach (var line in lines) writer.WriteLine(line);
            // The writer must flush into the stream before the stream flushes to disk, or buffered
            // text would be left behind.
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
    }

    public Task<IReadOnlyList<PendingToolCall>> LoadAsync(string conversationId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            // No file means nothing pending, as after ClearAsync.
            if (!File.Exists(path)) return Task.FromResult<IReadOnlyList<PendingToolCall>>(Array.Empty<PendingToolCall>());

            // Every call with a requested or start line is reported, in first-seen order, folding in the start line,
            // if one exists, without treating a missing start line as proof of anything; older JSON written before
            // `StartedUtc` existed on its own just parses it as null and keeps today's behavior for those.
            var calls = new Dictionary<string, PendingToolCall>(StringComparer.Ordinal);
            // Dictionary enumeration order is not guaranteed, so first-seen order is kept
            // separately.
            var order = new List<string>();

            foreach (var raw in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                Line? line;
                try { line = JsonSerializer.Deserialize<Line>(raw, Json); }
                catch (JsonException) { continue; } // a half-flushed trailing line — ignore it rather than poison the whole load
                if (line?.CallId is not { Length: > 0 } callId) continue;

                if (line.Kind == LineKind.Requested)
                {
                    // A repeated requested line keeps its first position but its later fields
                    // replace the earlier ones.
                    if (!calls.ContainsKey(callId)) order.Add(callId);
                    calls[callId] = new PendingToolCall(
                        callId,
                        line.ToolName ?? string.Empty,
                        line.InputJson ?? "{}",
                        line.SideEffect,
                        line.At,
                        calls.GetValueOrDefault(callId)?.StartedUtc); // preserve a start marker even if it came first
                }
                else if (line.Kind == LineKind.Started)
                {
                    if (calls.TryGetValue(callId, out var existing))
                    {
                        // The earliest start time wins; later start lines for the same call never
                        // move it.
                        calls[callId] = existing with { StartedUtc = existing.StartedUtc ?? line.At };
                    }
                    else
                    {
                        // A start marker with no requested line read yet — still pending; a requested line that
                        // follows fills in the rest.
                        order.Add(callId);
                        // Placeholder until a requested line arrives: empty tool name, "{}" input,
                        // no side effect, requested time set to the start time.
                        calls[callId] = new PendingToolCall(callId, string.Empty, "{}", null, line.At, line.At);
                    }
                }
            }

            // Example: Started(b), Requested(a), Requested(b) yields [b, a], with b keeping its
            // start time.
            return Task.FromResult<IReadOnlyList<PendingToolCall>>(order.Select(id => calls[id]).ToList());
        }
    }

    /// <summary>Clears the whole record. The per-conversation lock [FileTaskOwnership.Write] takes here is the whole
    /// point, not incidental: [ConversationBusySet] serializes only two bodies running the same *turn*. A rewind
    /// (the api-server's [Conversation.Rewind]) needs this file emptied before the turn it just enqueued brings
    /// a caller to this same shard — without the lock, the rewind's clear and that turn's appender can interleave,
    /// which is exactly the cross-rewind corruption [FileTaskOwnership] was added to rule out.</summary>
    public Task ClearAsync(string conversationId, CancellationToken ct = default)
    {
        // A cleanup write, so a deleted task's record can still be cleared; ownership is taken before _gate, the same order
        // AppendLines uses.
        using var _ = _ownership.Write(conversationId, cleanup: true);
        lock (_gate)
        {
            var path = PathFor(conversationId);
            // Deleting rather than truncating makes a cleared conversation look like one never
            // written.
            if (File.Exists(path)) File.Delete(path);
            return Task.CompletedTask;
        }
    }

    // [StorageIds.Validate], not a filesystem-level [Path.GetFullPath] prefix check: [conversationId] is embedded
    // directly in a path component, and an odd id passed to a filesystem call either fails or depends on
    // platform/normalization details a layer has no business reconciling by hand.
    private string PathFor(string conversationId)
    {
        StorageIds.Validate(conversationId, nameof(conversationId));
        // Every journal file name is built here, so each path passes this validation.
        return Path.Combine(_directory, conversationId + ".jsonl");
    }

    private sealed class Line
    {
        public LineKind Kind { get; set; }
        /// <summary>
        /// Defaults to empty; a missing or null id fails the length check in LoadAsync and the line
        /// is skipped.
        /// </summary>
        public string CallId { get; set; } = string.Empty;
        public string? ToolName { get; set; }
        public string? InputJson { get; set; }
        public ToolSideEffect? SideEffect { get; set; }
        /// <summary>
        /// The request time on a Requested line, the start time on a Started line.
        /// </summary>
        public DateTimeOffset At { get; set; }

        public static Line Requested(PendingToolCall call) => new()
        {
            Kind = LineKind.Requested,
            CallId = call.CallId,
            ToolName = call.ToolName,
            InputJson = call.InputJson,
            SideEffect = call.SideEffect,
            At = call.RequestedUtc,
        };

        public static Line Started(string callId, DateTimeOffset at) => new()
        {
            Kind = LineKind.Started,
            CallId = callId,
            At = at,
        };
    }

    /// <summary>
    /// Stored by name, so lines are read by name rather than by position.
    /// </summary>
    private enum LineKind { Requested, Started }
}
