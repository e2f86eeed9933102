namespace SydeTor.Coding.History;

/// <summary>Loads saved sessions for history browsing and search.</summary>
public interface IConversationHistorySource
{
    /// <summary>The sessions in <paramref name="scope"/>, each with its turns.</summary>
    Task<IReadOnlyList<HistorySessionDocument>> LoadAsync(HistoryScope scope, CancellationToken ct = default);
}
