using System.Text;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Coding.Prompting;

/// <summary>Renders a model transcript as a Markdown document a person can read or share.</summary>
public static class TranscriptExporter
{
    /// <summary>
    /// One section per message, headed by its role: text as written, reasoning as a quote, tool
    /// calls with their JSON input and tool results in fenced blocks, images by their media type.
    /// </summary>
    public static string ToMarkdown(IReadOnlyList<ChatMessage> messages, string? title = null)
    {
        var markdown = new StringBuilder();
        markdown.Append("# ").AppendLine(string.IsNullOrWhiteSpace(title) ? "Conversation" : title.Trim()).AppendLine();
        foreach (var message in messages)
        {
            markdown.Append("## ").AppendLine(message.Role switch
            {
                ChatRole.System => "System",
                ChatRole.User => "User",
                ChatRole.Assistant => "Assistant",
                _ => "Tool",
            }).AppendLine();
            foreach (var part in message.Parts)
            {
                switch (part)
                {
                    case TextPart text:
                        markdown.AppendLine(text.Text.TrimEnd());
                        break;
                    case ReasoningPart reasoning:
                        foreach (var line in reasoning.Text.TrimEnd().Split('\n'))
                            markdown.Append("> ").AppendLine(line.TrimEnd('\r'));
                        break;
                    case ImagePart image:
                        markdown.Append("*[image: ").Append(image.MediaType).AppendLine("]*");
                        break;
                    case ToolUsePart use:
                        markdown.Append("**Tool call** `").Append(use.Name).AppendLine("`");
                        AppendFence(markdown, "json", use.Input.ToJsonString());
                        break;
                    case ToolResultPart result:
                        markdown.AppendLine(result.IsError ? "**Tool error**" : "**Tool result**");
                        AppendFence(markdown, "", result.Content);
                        break;
                }
                markdown.AppendLine();
            }
        }
        return markdown.ToString();
    }

    /// <summary>A file name for the export: the title in lower-case words joined by dashes, then the local time.</summary>
    public static string SuggestFileName(string? title = null)
    {
        var slug = new StringBuilder();
        foreach (var c in (title ?? "").Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) slug.Append(c);
            else if (slug.Length > 0 && slug[^1] != '-') slug.Append('-');
            if (slug.Length >= 60) break;
        }
        var name = slug.ToString().Trim('-');
        return $"{(name.Length == 0 ? "transcript" : name)}-{DateTime.Now:yyyyMMdd-HHmmss}.md";
    }

    /// <summary>A fence one backtick longer than any run inside the content, so the content cannot close it.</summary>
    private static void AppendFence(StringBuilder markdown, string language, string content)
    {
        var longest = 0;
        for (int i = 0, run = 0; i < content.Length; i++)
            longest = Math.Max(longest, run = content[i] == '`' ? run + 1 : 0);
        var fence = new string('`', Math.Max(3, longest + 1));
        markdown.Append(fence).AppendLine(language).AppendLine(content.TrimEnd()).AppendLine(fence);
    }
}
