using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Coding.History;

/// <summary>Copies a conversation's model transcript for a fork, leaving the source as it is.</summary>
public static class ConversationFork
{
    /// <summary>
    /// A new list holding the source's messages in order. A tool call with no result in the
    /// transcript (a turn stopped mid-call) is left out, with the message that only held it, so the
    /// fork's transcript pairs every call with its result.
    /// </summary>
    public static IReadOnlyList<ChatMessage> CopyTranscript(IReadOnlyList<ChatMessage> source)
    {
        var answered = source
            .SelectMany(message => message.Parts.OfType<ToolResultPart>())
            .Select(result => result.ToolUseId)
            .ToHashSet(StringComparer.Ordinal);
        var copy = new List<ChatMessage>(source.Count);
        foreach (var message in source)
        {
            var parts = message.Parts
                .Where(part => part is not ToolUsePart use || answered.Contains(use.Id))
                .ToArray();
            if (parts.Length == message.Parts.Count) copy.Add(message);
            else if (parts.Length > 0) copy.Add(message with { Parts = parts });
        }
        return copy;
    }
}
