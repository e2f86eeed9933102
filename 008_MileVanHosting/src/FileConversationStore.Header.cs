/*
 * Declares the JSON header shape of the file-backed conversation store and a source-generated
 * context that serializes it with web camelCase naming, leaving out null properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.Runtime;

namespace MileVan.Hosting;

public sealed partial class FileConversationStore : IConversationStore
{
    private sealed class Header
    {
        public ChatConversationInfo? Info { get; set; }
        public List<ChatTurnInfo>? Turns { get; set; }
        /// <summary>
        /// Values stay raw JsonElement, so state entries of any JSON shape round-trip without a
        /// typed model.
        /// </summary>
        public Dictionary<string, JsonElement> State { get; set; } = new();
    }

    [JsonSourceGenerationOptions(
        JsonSerializerDefaults.Web,
        GenerationMode = JsonSourceGenerationMode.Metadata,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(Header))]
    private partial class HeaderJsonContext : JsonSerializerContext;
}
