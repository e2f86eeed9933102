using System.Text;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Compacts without a model call: the leading instructions stay, the latest exchanges stay whole, and
/// the older exchanges are replayed as one instruction message listing each request with the answer it got
/// (tool traffic dropped, long texts shortened).
/// </summary>
public sealed class PrefixReplayWorkingContextSummarizer : IWorkingContextSummarizer
{
    /// <summary>Exchanges (a user message and what followed it) kept whole at the end.</summary>
    public const int RecentExchanges = 2;

    /// <summary>Characters kept of each replayed request or answer.</summary>
    public const int ReplayCharacters = 600;

    /// <inheritdoc/>
    public Task<IReadOnlyList<ChatMessage>> SummarizeAsync(IReadOnlyList<ChatMessage> history, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var prefix = history.TakeWhile(m => m.Role == ChatRole.System).Count();
        var starts = Enumerable.Range(prefix, history.Count - prefix).Where(i => history[i].Role == ChatRole.User).ToList();
        if (starts.Count <= RecentExchanges)
            return Task.FromResult(history);

        var keepFrom = starts[^RecentExchanges];
        var replay = new StringBuilder("Summary of the earlier part of this conversation (requests and the answers given):");
        for (var i = prefix; i < keepFrom; i++)
        {
            var text = string.Concat(history[i].Parts.OfType<TextPart>().Select(p => p.Text)).Trim();
            if (text.Length == 0 || history[i].Role is not (ChatRole.User or ChatRole.Assistant))
                continue;
            if (text.Length > ReplayCharacters)
                text = text[..ReplayCharacters] + "…";
            replay.Append('\n').Append(history[i].Role == ChatRole.User ? "- Asked: " : "  Answered: ").Append(text);
        }

        IReadOnlyList<ChatMessage> compacted =
            [.. history.Take(prefix), ChatMessage.Text(ChatRole.System, replay.ToString()), .. history.Skip(keepFrom)];
        return Task.FromResult(compacted);
    }
}
