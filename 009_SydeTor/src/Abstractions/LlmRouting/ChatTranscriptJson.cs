using System.Text.Json.Nodes;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>The stored JSON form of chat messages: a role string and an array of typed parts.</summary>
public static class ChatTranscriptJson
{
    /// <summary>The lower-case name a role is stored under.</summary>
    public static string RoleToString(ChatRole role) => role switch
    {
        ChatRole.System => "system",
        ChatRole.User => "user",
        ChatRole.Assistant => "assistant",
        ChatRole.Tool => "tool",
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Unknown chat role."),
    };

    /// <summary>The role a stored name stands for; an unknown name throws <see cref="ArgumentException"/>.</summary>
    public static ChatRole RoleFromString(string role) => role.Trim().ToLowerInvariant() switch
    {
        "system" => ChatRole.System,
        "user" => ChatRole.User,
        "assistant" => ChatRole.Assistant,
        "tool" => ChatRole.Tool,
        _ => throw new ArgumentException($"Unknown chat role '{role}'.", nameof(role)),
    };

    /// <summary>The parts as a JSON array, each object tagged with its "type".</summary>
    public static string Serialize(IReadOnlyList<ChatContentPart> parts)
    {
        var array = new JsonArray();
        foreach (var part in parts)
        {
            array.Add(part switch
            {
                TextPart text => new JsonObject { ["type"] = "text", ["text"] = text.Text },
                ReasoningPart reasoning => new JsonObject { ["type"] = "reasoning", ["text"] = reasoning.Text },
                ImagePart image => new JsonObject { ["type"] = "image", ["data"] = image.Base64Data, ["mediaType"] = image.MediaType },
                ToolUsePart use => new JsonObject { ["type"] = "tool_use", ["id"] = use.Id, ["name"] = use.Name, ["input"] = use.Input.DeepClone() },
                ToolResultPart result => new JsonObject { ["type"] = "tool_result", ["toolUseId"] = result.ToolUseId, ["content"] = result.Content, ["isError"] = result.IsError },
                _ => throw new ArgumentException($"Unknown content part {part.GetType().Name}.", nameof(parts)),
            });
        }

        return array.ToJsonString();
    }

    /// <summary>The parts a <see cref="Serialize"/> array holds; a malformed array throws.</summary>
    public static IReadOnlyList<ChatContentPart> Deserialize(string json)
    {
        var array = JsonNode.Parse(json) as JsonArray
            ?? throw new FormatException("Chat parts must be a JSON array.");
        var parts = new List<ChatContentPart>(array.Count);
        foreach (var node in array)
        {
            var item = node as JsonObject ?? throw new FormatException("Each chat part must be a JSON object.");
            // A missing or null type falls through to the unknown-type error.
            var type = (string?)item["type"];
            parts.Add(type switch
            {
                "text" => new TextPart((string?)item["text"] ?? ""),
                "reasoning" => new ReasoningPart((string?)item["text"] ?? ""),
                "image" => new ImagePart((string?)item["data"] ?? "", (string?)item["mediaType"] ?? ""),
                "tool_use" => new ToolUsePart(
                    (string?)item["id"] ?? "",
                    (string?)item["name"] ?? "",
                    item["input"]?.DeepClone() as JsonObject ?? new JsonObject()),
                "tool_result" => new ToolResultPart(
                    (string?)item["toolUseId"] ?? "",
                    (string?)item["content"] ?? "",
                    (bool?)item["isError"] ?? false),
                _ => throw new FormatException($"Unknown chat part type '{type}'."),
            });
        }

        return parts;
    }
}
