// Stand-in for the Codex CLI (see Program.cs): the prompt of `codex exec` without --json as MileVan's tool-loop provider
// (SubscriptionCliProvider) writes it, read back into the conversation and the tools it lists.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Codex.Stub;

/// <summary>
/// The provider's prompt: optional instructions, the tools it lists ("- name: description ...") after "You may call one
/// of these tools" up to the first message, then a line a message part ("User: ...", "Assistant called tool {...}", "Result of id: ...").
/// </summary>
public static partial class PlainPrompt
{
    /// <summary>The prompt's messages (role and content) and listed tools (name), in the Ollama stand-in's form.</summary>
    public static (JsonArray Messages, JsonArray Tools) Read(string prompt)
    {
        var (messages, tools) = (new JsonArray(), new JsonArray());
        var listing = false;
        JsonObject? current = null;
        foreach (var line in prompt.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (line.StartsWith("You may call one of these tools", StringComparison.Ordinal))
                listing = true;
            else if (MessageLine().Match(line) is { Success: true } message)
            {
                listing = false;
                messages.Add(current = new JsonObject
                {
                    ["role"] = message.Groups["result"].Success ? "tool" : message.Groups["role"].Value.ToLowerInvariant(),
                    ["content"] = message.Groups["called"].Success ? "" : message.Groups["text"].Value,
                });
            }
            else if (listing && ToolLine().Match(line) is { Success: true } tool)
                tools.Add(new JsonObject { ["name"] = tool.Groups[1].Value });
            else if (current is not null)
                current["content"] = (string?)current["content"] + "\n" + line;
        }
        foreach (var message in messages)
            message!["content"] = ((string?)message["content"])!.TrimEnd();
        return (messages, tools);
    }

    [GeneratedRegex(@"^- ([A-Za-z0-9_-]+): ")]
    private static partial Regex ToolLine();

    [GeneratedRegex(@"^(?:(?<role>System|User|Assistant|Tool)(?:: (?<text>.*)|(?<called> called .*))|(?<result>Result of \S+(?: \(error\))?: )(?<text>.*))$")]
    private static partial Regex MessageLine();
}
