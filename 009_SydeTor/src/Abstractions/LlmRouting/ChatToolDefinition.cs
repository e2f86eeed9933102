using System.Text.Json.Nodes;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A tool offered to the model: its name, what it does, and the JSON schema of its input.</summary>
public sealed record ChatToolDefinition(string Name, string Description, JsonObject InputSchema);
