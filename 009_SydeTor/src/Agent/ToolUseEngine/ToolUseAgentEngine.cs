using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>The tool-use agent engine's shared settings.</summary>
public static class ToolUseAgentEngine
{
    /// <summary>
    /// The JSON options tool inputs are read and tool outputs written with: camelCase names read
    /// case-insensitively, enums as their names, numbers also from strings, nulls left out.
    /// </summary>
    public static JsonSerializerOptions CreateToolJsonOptions() => new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        MaxDepth = 64,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };
}
