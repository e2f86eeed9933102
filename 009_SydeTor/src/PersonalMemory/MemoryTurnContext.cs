using SydeTor.Agent.Runtime;

namespace SydeTor.PersonalMemory;

/// <summary>
/// One turn as memory sees it: whose (scope), whether it is temporary (nothing is learned), and
/// the person's own words, which are the only source memories are taken from.
/// </summary>
public sealed record MemoryTurnContext(
    MemoryScope Scope,
    bool Incognito,
    string AuthenticatedUserMessage,
    string? ConversationId = null,
    string? TurnId = null);

/// <summary>The turn flowing with the current async call chain.</summary>
public static class AmbientMemoryTurnContext
{
    private static readonly AsyncLocal<MemoryTurnContext?> CurrentTurn = new();

    public static MemoryTurnContext? Current => CurrentTurn.Value;

    /// <summary>Makes <paramref name="context"/> current until the result is disposed, then restores the previous turn.</summary>
    public static IDisposable Begin(MemoryTurnContext context)
    {
        var previous = CurrentTurn.Value;
        CurrentTurn.Value = context;
        return new Restore(previous);
    }

    private sealed class Restore(MemoryTurnContext? previous) : IDisposable
    {
        public void Dispose() => CurrentTurn.Value = previous;
    }
}

/// <summary>Resolves only the ambient turn; for hosts that track no turns of their own.</summary>
public sealed class AmbientPersonalMemoryTurnContextProvider : IPersonalMemoryTurnContextProvider
{
    public MemoryTurnContext? Resolve(ContextInjectionRequest? request)
    {
        var ambient = AmbientMemoryTurnContext.Current;
        return request is null || ambient?.ConversationId == request.ConversationId ? ambient : null;
    }
}
