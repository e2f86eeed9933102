using System.Collections.Concurrent;

namespace SydeTor.PersonalMemory;

/// <summary>
/// Learns from a conversation as a whole: it keeps the person's last messages per conversation
/// and, each time <see cref="Window"/> of them have gathered, offers them together to the routed
/// model's extraction, so a preference spread over several turns can still be noticed.
/// </summary>
public sealed class MemoryConversationSummarizer
{
    private readonly ConcurrentDictionary<string, List<string>> _recent = new(StringComparer.Ordinal);

    public MemoryConversationSummarizer(int window = 6) => Window = Math.Max(2, window);

    public int Window { get; }

    /// <summary>The first result of the window's extraction, or null while the window fills (and for temporary turns).</summary>
    public async Task<MemoryCaptureResult?> ObserveTurnAsync(PersonalMemoryService service, MemoryTurnContext turn, CancellationToken ct = default)
    {
        if (turn.Incognito || turn.ConversationId is null || string.IsNullOrWhiteSpace(turn.AuthenticatedUserMessage))
            return null;
        string? window = null;
        var messages = _recent.GetOrAdd(turn.ConversationId, _ => []);
        lock (messages)
        {
            messages.Add(turn.AuthenticatedUserMessage);
            if (messages.Count >= Window)
            {
                window = string.Join("\n\n", messages);
                messages.Clear();
            }
        }
        if (window is null)
            return null;
        var results = await service.CaptureFromTextAsync(turn, window, ct).ConfigureAwait(false);
        return results.FirstOrDefault(r => r.Captured) ?? results.FirstOrDefault();
    }
}
