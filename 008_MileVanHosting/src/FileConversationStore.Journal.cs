using SydeTor.Agent.Runtime;

namespace MileVan.Hosting;

public sealed partial class FileConversationStore
{
    /// <summary>
    /// One line of the turn journal: exactly one of the two fields is set.
    /// </summary>
    private sealed class JournalEntry
    {
        public ChatTurnInfo? Turn { get; set; }
        public TurnCompletion? Completion { get; set; }
    }

    /// <summary>
    /// The assistant part of a turn, written as its own journal line and correlated by <see cref="TurnId"/>.
    /// </summary>
    private sealed record TurnCompletion(
        Guid TurnId,
        string? AssistantText,
        Guid? ProfileId,
        DateTime CompletedUtc,
        string? ReasoningContent,
        string? MetadataJson,
        TimeSpan Duration);
}
