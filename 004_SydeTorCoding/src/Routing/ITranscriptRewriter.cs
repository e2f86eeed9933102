/*
 * Contract to replace a conversation's last assistant text, reporting success as a boolean.
 */
namespace SydeTor.Coding.Routing;

public interface ITranscriptRewriter
{
    Task<bool> ReplaceLastAssistantTextAsync(
        string conversationId,
        string matchText,
        string replacementText,
        CancellationToken ct = default);
}
