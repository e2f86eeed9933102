// Stand-in for a model behind the Ollama server (see Program.cs): every answer is computed from the request.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ollama.Stub;

/// <summary>One computed answer: text, or a call of one tool with its arguments, and word counts as tokens.</summary>
public sealed record StubAnswer(string? Text, string? ToolName, JsonObject? Arguments, int PromptTokens, int OutputTokens);

/// <summary>The plain model: after a tool result it quotes the result; when the last user message names an
/// offered tool followed by a JSON object it calls that tool with that object; otherwise it restates the message.</summary>
public static class StubModel
{
    /// <summary>The answer to <paramref name="messages"/> (Ollama or OpenAI form) with <paramref name="tools"/> offered.</summary>
    public static StubAnswer Answer(JsonArray messages, JsonArray tools)
    {
        var prompt = string.Join(" ", messages.Select(m => Content(m?["content"])));
        var last = messages.LastOrDefault(m => (string?)m?["role"] is not "system");
        if ((string?)last?["role"] == "tool")
            return Text($"The tool returned: \"{Content(last!["content"])}\"", prompt);

        var said = Content(messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]);
        foreach (var name in tools.Select(t => (string?)t?["function"]?["name"] ?? (string?)t?["name"]).OfType<string>())
        {
            for (var at = said.IndexOf(name, StringComparison.Ordinal); at >= 0; at = said.IndexOf(name, at + 1, StringComparison.Ordinal))
            {
                if (ObjectAfter(said, at + name.Length) is { } arguments)
                    return new StubAnswer(null, name, arguments, Words(prompt), Words(name) + Words(arguments.ToJsonString()));
            }
        }

        return Text(said.Length == 0 ? "There is no message to answer." : $"You said: {said}", prompt);
    }

    private static StubAnswer Text(string text, string prompt) => new(text, null, null, Words(prompt), Words(text));

    /// <summary>The JSON object that starts after optional spaces or a colon at <paramref name="start"/>, or null.</summary>
    private static JsonObject? ObjectAfter(string text, int start)
    {
        var at = start;
        while (at < text.Length && (char.IsWhiteSpace(text[at]) || text[at] == ':')) at++;
        if (at >= text.Length || text[at] != '{') return null;
        var bytes = Encoding.UTF8.GetBytes(text[at..]);
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { AllowTrailingCommas = true });
        try
        {
            if (!reader.Read()) return null;
            reader.Skip();
            return JsonNode.Parse(bytes.AsSpan(0, (int)reader.BytesConsumed)) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A message's text, whether content is a string or an array of typed parts.</summary>
    private static string Content(JsonNode? content) => content switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"])),
        _ => "",
    };

    private static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
}
