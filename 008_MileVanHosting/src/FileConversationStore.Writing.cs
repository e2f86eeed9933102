using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.Storage;
using SydeTor.Agent.Runtime;

namespace MileVan.Hosting;

/// <summary>
/// Durable file-backed chat conversation history. Every append is flushed to
/// disk immediately, so a crash mid-turn loses at most the reply that was
/// still in flight; reopening the conversation via /resume continues exactly
/// where it stopped.
///
/// On-disk format (same FS-first philosophy as the agent journal):
///   &lt;dir&gt;/&lt;conversationId&gt;.json          conversation metadata snapshot
///   &lt;dir&gt;/&lt;conversationId&gt;.turns.jsonl   append-only turn journal
/// </summary>
public sealed partial class FileConversationStore : IConversationStore
{
    private void AppendJournalLine(string conversationId, JournalEntry entry)
    {
        // The writer is disposed after every append, which flushes the line to disk.
        using var sw = new StreamWriter(JournalPathFor(conversationId), append: true);
        // Serialized without indentation, so each entry stays on one journal line.
        sw.WriteLine(JsonSerializer.Serialize(entry, Json));
    }

    private void SaveHeader(string conversationId, Header header)
    {
        var path = HeaderPathFor(conversationId);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(header, Json));
        // Swapping in the finished temp file means a crash mid-write never leaves a half-written
        // header; the move is retried because another process may briefly hold the file.
        TransientFileLock.Retry(() => File.Move(tmp, path, overwrite: true));
    }

    /// <summary>
    /// Null properties are omitted from written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
        GenerationMode = JsonSourceGenerationMode.Metadata,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(ChatConversationInfo))]
    private partial class ListingJsonContext : JsonSerializerContext;

    private sealed partial record Conversation(Header Header, List<ChatTurnInfo> Turns);
}
