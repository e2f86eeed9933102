using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Context;

/// <summary>
/// Where a turn reports the context it assembled for each attempt: the views go to the owner's
/// callback, which decides whether the turn is still the one it shows.
/// </summary>
/// <param name="ConversationId">The conversation the turn belongs to.</param>
/// <param name="Turn">The turn's sequence number within the conversation.</param>
/// <param name="Observe">Receives each reported view.</param>
public sealed record ContextAttemptObservation(string ConversationId, long Turn, Action<ContextAttemptView> Observe)
{
    /// <summary>Hands <paramref name="view"/> to the owner.</summary>
    public void Report(ContextAttemptView view) => Observe(view);
}
