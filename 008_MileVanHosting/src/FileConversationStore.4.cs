using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.Runtime;

namespace MileVan.Hosting;

public sealed partial class FileConversationStore : IConversationStore
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
        GenerationMode = JsonSourceGenerationMode.Metadata,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(Header))]
    private partial class HeaderJsonContext : JsonSerializerContext;
}
