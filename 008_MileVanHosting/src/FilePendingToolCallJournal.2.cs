/*
 * Records tool calls for each conversation as JSON lines appended to one .jsonl file in the
 * pending-tool-calls directory, and rebuilds the pending list by replaying those lines.
 * RecordRequestedAsync writes one Requested line per call and RecordStartedAsync writes one
 * Started line. LoadAsync folds the lines by call id in first-seen order, and ClearAsync deletes
 * the file. All file access shares one lock per instance, and every path is built by PathFor,
 * which validates the id first. The async methods do their work synchronously, return completed
 * tasks and never read the cancellation token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

namespace MileVan.Hosting;

/// <summary>
/// Append-only disk ledger for pending tool calls. One file per conversation makes
/// startup safety a single file read: an unresolved file means the last host
/// execution may have stopped after the request was durable.
/// </summary>
public sealed class FilePendingToolCallJournal : IPendingToolCallJournal
{
    /// <summary>
    /// Web defaults give camelCase property names, enums are written as strings, and null
    /// properties are omitted, so a Started line carries only kind, callId and at.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private enum LineKind { Requested, Started }

    private sealed class Line
    {
        public LineKind Kind { get; set; }
        public string CallId { get; set; } = string.Empty;
        public string? ToolName { get; set; }
        public string? InputJson { get; set; }
        public ToolSideEffect? SideEffect { get; set; }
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

    private readonly string _directory;
    private readonly object _gate = new();

    public FilePendingToolCallJournal(MileVanDataPaths paths)
    {
        _directory = paths.PendingToolCallsDirectory;
        Directory.CreateDirectory(_directory);
    }

    public Task RecordRequestedAsync(
        string conversationId, IReadOnlyList<PendingToolCall> calls, CancellationToken ct = default)
    {
        // An empty batch returns without creating or touching the file.
        if (calls.Count == 0) return Task.CompletedTask;
        AppendLines(conversationId, calls.Select(call => JsonSerializer.Serialize(Line.Requested(call), Json)));
        return Task.CompletedTask;
    }

    public Task RecordStartedAsync(string conversationId, string callId, CancellationToken ct = default)
    {
        AppendLines(conversationId, new[] { JsonSerializer.Serialize(Line.Started(callId, DateTimeOffset.UtcNow), Json) });
        return Task.CompletedTask;
    }

    private void AppendLines(string conversationId, IEnumerable<string> lines)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            // Append mode creates the file when it is missing, and FileShare.Read still lets other
            // readers open it during the write.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream);
            foreach (var line in lines) writer.WriteLine(line);
            writer.Flush();
            // flushToDisk asks the operating system to write the bytes through to the device
            // rather than leave them in its cache, and this happens before the lock is released.
            stream.Flush(flushToDisk: true);
        }
    }

    public Task<IReadOnlyList<PendingToolCall>> LoadAsync(string conversationId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            if (!File.Exists(path)) return Task.FromResult<IReadOnlyList<PendingToolCall>>(Array.Empty<PendingToolCall>());

            var calls = new Dictionary<string, PendingToolCall>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var raw in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                Line? line;
                // A line that does not parse, such as one cut off mid-write, is skipped instead of
                // failing the whole load.
                try { line = JsonSerializer.Deserialize<Line>(raw, Json); }
                catch (JsonException) { continue; }
                var callId = line?.CallId;
                if (line is null || string.IsNullOrEmpty(callId)) continue;
                switch (line.Kind)
                {
                    case LineKind.Requested:
                        // A repeated Requested line replaces the stored fields but keeps the
                        // call's original position and any StartedUtc already recorded.
                        if (!calls.ContainsKey(callId)) order.Add(callId);
                        calls[callId] = new PendingToolCall(
                            callId,
                            line.ToolName ?? string.Empty,
                            line.InputJson ?? "{}",
                            line.SideEffect,
                            line.At,
                            calls.GetValueOrDefault(callId)?.StartedUtc);
                        break;
                    case LineKind.Started:
                        if (calls.TryGetValue(callId, out var existing))
                        {
                            // The earliest Started time wins, so later Started lines for the same
                            // call change nothing.
                            calls[callId] = existing with { StartedUtc = existing.StartedUtc ?? line.At };
                        }
                        else
                        {
                            // A Started line with no earlier Requested line still yields an entry:
                            // empty tool name, "{}" input, no side effect, and the start time used
                            // as the request time.
                            order.Add(callId);
                            calls[callId] = new PendingToolCall(callId, string.Empty, "{}", null, line.At, line.At);
                        }
                        break;
                }
            }
            // Example: the lines Requested A, Requested B, Started A yield [A with StartedUtc set,
            // B unstarted], in that order.
            return Task.FromResult<IReadOnlyList<PendingToolCall>>(order.Select(id => calls[id]).ToList());
        }
    }

    public Task ClearAsync(string conversationId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            if (File.Exists(path)) File.Delete(path);
        }
        return Task.CompletedTask;
    }

    private string PathFor(string conversationId)
    {
        // Validation runs under the lock in every operation, so an invalid id throws before any
        // file is opened.
        StorageIds.Validate(conversationId, nameof(conversationId));
        return Path.Combine(_directory, conversationId + ".jsonl");
    }
}
