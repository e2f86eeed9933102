namespace SydeTor.Abstractions.LlmRouting;

/// <summary>One message of a conversation with a model, made of content parts.</summary>
public sealed record ChatMessage(ChatRole Role, IReadOnlyList<ChatContentPart> Parts)
{
    /// <summary>A message holding one text part.</summary>
    public static ChatMessage Text(ChatRole role, string text) => new(role, [new TextPart(text)]);
}
