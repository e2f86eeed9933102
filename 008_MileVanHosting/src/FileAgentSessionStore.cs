using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Durably persists the provider-faithful transcript using the same atomic one-file-per-session
/// JSONL strategy as the Swarm agent store.
/// </summary>
public sealed class FileAgentSessionStore : IAgentSessionStore, ITranscriptRewriter
{
    private readonly object _gate = new();
    private readonly Dictionary<string, List<ChatMessage>> _cache = new();
    private readonly string _directory;
    private readonly FileTaskOwnership _ownership;
    private readonly ILogger<FileAgentSessionStore> _logger;

    public FileAgentSessionStore(MileVanDataPaths paths, ILogger<FileAgentSessionStore>? logger = null)
    {
        _directory = paths.TranscriptsDirectory;
        _ownership = new FileTaskOwnership(paths);
        _logger = logger ?? NullLogger<FileAgentSessionStore>.Instance;
        Directory.CreateDirectory(_directory);
    }

    internal FileTaskOwnership Ownership => _ownership;
    internal void Invalidate(string id) { lock (_gate) _cache.Remove(id); }

    /// <summary>
    /// Wraps every transcript mutation in an ownership write scope. Binding is checked before
    /// Write, so only an id that was unbound at that point drops its cache.
    /// </summary>
    private IDisposable BeginWrite(string id)
    {
        var unbound = !_ownership.IsBound(id);
        var write = _ownership.Write(id);
        if (unbound) Invalidate(id); // may have loaded a foreground binding appearing after Write
        return write;
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the cached list.
    /// </summary>
    public Task<List<ChatMessage>> LoadAsync(string conversationId, CancellationToken ct = default)
    { lock (_gate) return Task.FromResult(new List<ChatMessage>(Load(conversationId))); }

    public Task AppendAsync(string conversationId, ChatMessage message, CancellationToken ct = default)
        => AppendRangeAsync(conversationId, [message], ct);

    public Task AppendRangeAsync(string conversationId, IReadOnlyList<ChatMessage> messages, CancellationToken ct = default)
    {
        // An empty batch returns before taking write ownership and never touches the file.
        if (messages.Count == 0) return Task.CompletedTask;
        using var _ = BeginWrite(conversationId);
        lock (_gate)
        {
            // Loads before appending. If the cache were filled from disk after the write, AddRange
            // would add the new messages twice.
            var cached = Load(conversationId);
            var path = PathFor(conversationId);
            // Defensive only: the current writer terminates every line atomically.
            // A historical crash may have left an unterminated final record, which
            // must not be concatenated with the first appended message.
            var needsSeparator = !EndsWithNewline(path);
            using var sw = new StreamWriter(path, append: true);
            if (needsSeparator) sw.WriteLine();
            foreach (var message in messages) sw.WriteLine(Encode(message));
            cached.AddRange(messages);
        }
        return Task.CompletedTask;
    }

    public Task ClearAsync(string conversationId)
    {
        using var _ = _ownership.Write(conversationId, cleanup: true);
        lock (_gate)
        {
            _cache.Remove(conversationId);
            var path = PathFor(conversationId);
            if (File.Exists(path)) File.Delete(path);
        }
        return Task.CompletedTask;
    }

    /// <summary>Replaces the final visible text for an exact prior assistant answer.
    /// Used by the deterministic command fast path, which answers outside ChatClient
    /// but should occupy the same provider-faithful conversation slot.</summary>
    public Task<bool> ReplaceLastAssistantTextAsync(string conversationId, string matchText, string replacementText, CancellationToken ct = default)
    {
        // A blank match never matches. Both the match and the stored text are compared trimmed.
        if (string.IsNullOrWhiteSpace(matchText)) return Task.FromResult(false);
        using var _ = BeginWrite(conversationId);
        var oldText = matchText.Trim();
        lock (_gate)
        {
            var list = Load(conversationId);
            // Only the newest assistant message with visible text is checked. If it does not
            // contain the match, the method returns false without looking further back, and
            // text-less assistant messages are skipped.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var m = list[i];
                if (m.Role != ChatRole.Assistant) continue;
                var existing = string.Concat(m.Parts.OfType<TextPart>().Select(p => p.Text)).Trim();
                if (existing.Length == 0) continue;
                if (!string.Equals(existing, oldText, StringComparison.Ordinal) && !existing.Contains(oldText, StringComparison.Ordinal))
                    return Task.FromResult(false);
                // The replacement text goes first. Old text and reasoning parts are dropped, and
                // every other part is kept in order.
                var parts = new List<ChatContentPart> { new TextPart(replacementText) };
                parts.AddRange(m.Parts.Where(p => p is not TextPart and not ReasoningPart));
                list[i] = new ChatMessage(ChatRole.Assistant, parts);
                Rewrite(conversationId, list);
                return Task.FromResult(true);
            }
        }
        return Task.FromResult(false);
    }

    /// <summary>
    /// Writes the whole list to a sibling .tmp file and then moves it over the transcript, so the
    /// file holds either the old or the new content. The cache is replaced only after the move
    /// succeeds.
    /// </summary>
    private void Rewrite(string conversationId, List<ChatMessage> messages)
    {
        var path = PathFor(conversationId);
        var temp = path + ".tmp";
        using (var sw = new StreamWriter(temp, append: false))
            foreach (var message in messages) sw.WriteLine(Encode(message));
        File.Move(temp, path, overwrite: true);
        _cache[conversationId] = messages;
    }

    private List<ChatMessage> Load(string conversationId)
    {
        // The cached list is the live store. Callers mutate it in place while holding _gate.
        if (_cache.TryGetValue(conversationId, out var cached)) return cached;
        var list = new List<ChatMessage>();
        var path = PathFor(conversationId);
        if (File.Exists(path))
        {
            var dropped = 0;
            foreach (var line in File.ReadLines(path))
            {
                // Blank lines, including separators written by AppendRangeAsync, are not counted
                // as dropped.
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A strongly-typed transcript must lose only its own unreadable records.
                // JSON is the stable serialization here, not a fallback out of this runtime.
                var message = TryDecode(line);
                if (message is not null) list.Add(message);
                else dropped++;
            }
            if (dropped > 0)
            {
                _logger.LogWarning(
                    "Skipped {Dropped} unreadable line(s) in the provider transcript for conversation {ConversationId}; the remaining {Kept} message(s) were loaded.",
                    dropped, conversationId, list.Count);
            }
        }
        _cache[conversationId] = list;
        return list;
    }

    /// <summary>
    /// Detects a final record that a pre-atomic-writer process abandoned mid-line.
    /// Current writers terminate every record, and the store has only append, clear,
    /// and tail-preserving rewrite operations, so accidental corruption cannot become
    /// a mutated interior item. The opening or empty-file case has no preceding bytes.
    /// </summary>
    private static bool EndsWithNewline(string path)
    {
        if (!File.Exists(path)) return true;
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (file.Length == 0) return true;
        file.Seek(-1, SeekOrigin.End);
        return file.ReadByte() == '\n';
    }

    private string PathFor(string conversationId)
    {
        // An invalid id throws before any file is touched.
        StorageIds.Validate(conversationId, nameof(conversationId));
        return Path.Combine(_directory, conversationId + ".jsonl");
    }

    internal static string Encode(ChatMessage message)
    {
        var line = new JsonObject();
        line["role"] = SydeTor.Abstractions.LlmRouting.ChatTranscriptJson.RoleToString(message.Role);
        line["parts"] = JsonNode.Parse(SydeTor.Abstractions.LlmRouting.ChatTranscriptJson.Serialize(message.Parts));
        return line.ToJsonString();
    }
    internal static ChatMessage? TryDecode(string line)
    {
        try
        {
            // A line that is not an object, or has no parts, counts as unreadable.
            if (JsonNode.Parse(line) is not JsonObject root || root["parts"] is not { } parts)
                return null;
            // A missing role decodes as user.
            var role = (string?)root["role"] ?? "user";
            return new ChatMessage(
                SydeTor.Abstractions.LlmRouting.ChatTranscriptJson.RoleFromString(role),
                SydeTor.Abstractions.LlmRouting.ChatTranscriptJson.Deserialize(parts.ToJsonString()));
        }
        // Coding.TranscriptPersistence only catches JsonException. String roles and
        // part contents can also fail here, and one bad entry must not discard the
        // rest of the conversation.
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException or InvalidOperationException
                or ArgumentException or FormatException)
        {
            return null;
        }
    }
}
