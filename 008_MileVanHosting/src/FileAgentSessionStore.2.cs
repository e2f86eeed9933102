/*
 * Keeps each conversation's provider transcript in an <id>.jsonl file and mirrors it in an
 * in-memory list per conversation. The first Load of a conversation decodes the file into that
 * cache. Appends then write new lines and extend the same cached list, so the file and the cache
 * stay in step without rereading. Replacing the last assistant text rewrites the whole file
 * through a temporary file and stores the edited list back in the cache. All public operations
 * take the one gate lock, so they run one at a time.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Stores the provider-facing agent transcript as JSONL: one completed message per line.
/// Writes are strictly incremental; replacing assistant text uses a rewrite through a temporary file.
/// </summary>
public sealed class FileAgentSessionStore :
    IAgentSessionStore,
    ITranscriptRewriter
{
    private readonly string _directory;
    private readonly ILogger<FileAgentSessionStore> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Load hands out these lists and appends mutate them in place, so they must only be touched
    /// under _gate.
    /// </summary>
    private readonly Dictionary<string, List<ChatMessage>> _cache = new();

    public FileAgentSessionStore(MileVanDataPaths paths, ILogger<FileAgentSessionStore>? logger = null)
    {
        _directory = paths.TranscriptsDirectory;
        _logger    = logger ?? NullLogger<FileAgentSessionStore>.Instance;
        Directory.CreateDirectory(_directory);
    }

    public Task<List<ChatMessage>> LoadAsync(string conversationId, CancellationToken ct = default)
    {
        lock (_gate)
            return Task.FromResult(new List<ChatMessage>(Load(conversationId)));
    }

    public Task AppendAsync(
        string conversationId,
        ChatMessage message,
        CancellationToken ct = default) =>
        AppendRangeAsync(conversationId, [message], ct);

    public Task AppendRangeAsync(
        string conversationId,
        IReadOnlyList<ChatMessage> messages,
        CancellationToken ct = default)
    {
        if (messages.Count == 0)
            return Task.CompletedTask;

        lock (_gate)
        {
            // Loading before writing matters: if the cache were filled after the new lines reach
            // the file, it would read them back, and AddRange would then add them a second time.
            var cached = Load(conversationId);
            var path = PathFor(conversationId);
            // A file cut off mid-line gets a newline first, so the fragment stays on its own line
            // and is skipped as unreadable instead of merging with the first new message.
            var needsNewline = !EndsWithNewline(path);
            using var writer = new StreamWriter(path, append: true);
            if (needsNewline)
                writer.WriteLine();
            foreach (var message in messages)
                writer.WriteLine(Encode(message));
            cached.AddRange(messages);
        }
        return Task.CompletedTask;
    }

    public Task ClearAsync(string conversationId)
    {
        lock (_gate)
        {
            _cache.Remove(conversationId);
            var path = PathFor(conversationId);
            if (File.Exists(path))
                File.Delete(path);
        }
        return Task.CompletedTask;
    }

    public Task<bool> ReplaceLastAssistantTextAsync(
        string conversationId,
        string matchText,
        string replacementText,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(matchText))
            return Task.FromResult(false);

        var match = matchText.Trim();
        lock (_gate)
        {
            var messages = Load(conversationId);
            // Only the newest assistant message with non-blank text is considered; if it doesn't
            // match, the method returns false without looking at earlier messages.
            for (var index = messages.Count - 1; index >= 0; index--)
            {
                var message = messages[index];
                if (message.Role != ChatRole.Assistant)
                    continue;

                var text = string.Concat(
                    message.Parts.OfType<TextPart>().Select(static p => p.Text)).Trim();
                if (text.Length == 0)
                    continue;

                // The test is ordinal and case-sensitive on trimmed text: for text "Done." and
                // match " Done ", the trimmed "Done" is contained, so it matches.
                var matches = string.Equals(text, match, StringComparison.Ordinal)
                    || text.Contains(match, StringComparison.Ordinal);
                if (!matches)
                    return Task.FromResult(false);

                // The replacement becomes the only text part and comes first. Reasoning parts are
                // dropped, and the other non-text parts follow in their original order.
                var parts = new List<ChatContentPart>
                {
                    new TextPart(replacementText)
                };
                parts.AddRange(
                    message.Parts.Where(p => p is not TextPart and not ReasoningPart));
                messages[index] = new ChatMessage(ChatRole.Assistant, parts);
                Rewrite(conversationId, messages);
                return Task.FromResult(true);
            }
        }

        return Task.FromResult(false);
    }

    private void Rewrite(string conversationId, List<ChatMessage> messages)
    {
        var path = PathFor(conversationId);
        // The full list goes to a .tmp file that is then moved over the transcript, so the old
        // file is replaced in one step rather than truncated while being rewritten.
        var temp = path + ".tmp";
        using (var writer = new StreamWriter(temp, append: false))
        {
            foreach (var message in messages)
                writer.WriteLine(Encode(message));
        }
        File.Move(temp, path, overwrite: true);
        _cache[conversationId] = messages;
    }

    private List<ChatMessage> Load(string conversationId)
    {
        if (_cache.TryGetValue(conversationId, out var cached))
            return cached;

        var list = new List<ChatMessage>();
        var path = PathFor(conversationId);
        if (File.Exists(path))
        {
            var dropped = 0;
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var message = TryDecode(line);
                if (message is null)
                    dropped++;
                else
                    list.Add(message);
            }
            if (dropped > 0)
                _logger.LogWarning(
                    "Skipped {Dropped} unreadable line(s) in the provider transcript for " +
                    "conversation {ConversationId}; the remaining {Kept} message(s) were loaded.",
                    dropped, conversationId, list.Count);
        }
        // The list is cached even when no file exists, so a new conversation starts empty and
        // later appends extend it.
        _cache[conversationId] = list;
        return list;
    }

    private static bool EndsWithNewline(string path)
    {
        // A missing or empty file needs no leading newline.
        if (!File.Exists(path))
            return true;
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length == 0)
            return true;
        stream.Seek(-1, SeekOrigin.End);
        return stream.ReadByte() == '\n';
    }

    private string PathFor(string conversationId)
    {
        StorageIds.Validate(conversationId);
        return Path.Combine(_directory, $"{conversationId}.jsonl");
    }

    /// <summary>
    /// Reparsing the serialized parts nests them as compact JSON inside a single line rather than
    /// as an escaped string.
    /// </summary>
    internal static string Encode(ChatMessage message) =>
        new System.Text.Json.Nodes.JsonObject
        {
            ["role"]  = ChatTranscriptJson.RoleToString(message.Role),
            ["parts"] = System.Text.Json.Nodes.JsonNode.Parse(
                ChatTranscriptJson.Serialize(message.Parts)),
        }.ToJsonString();

    /// <summary>
    /// Returns null for a line that isn't a JSON object or has no parts; a missing role falls back
    /// to "user".
    /// </summary>
    internal static ChatMessage? TryDecode(string line)
    {
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(line) as
                System.Text.Json.Nodes.JsonObject;
            var parts = node?["parts"];
            if (parts is null)
                return null;
            return new ChatMessage(
                ChatTranscriptJson.RoleFromString((string?)node?["role"] ?? "user"),
                ChatTranscriptJson.Deserialize(parts.ToJsonString()));
        }
        // Corrupt rows are skipped in isolation; a power loss mid-write must not
        // prevent every preceding message from being restored.
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException or
                InvalidOperationException or
                ArgumentException or
                FormatException)
        {
            return null;
        }
    }
}
