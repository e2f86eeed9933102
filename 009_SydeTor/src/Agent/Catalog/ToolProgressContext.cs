namespace SydeTor.Agent.Catalog;

/// <summary>The id of the tool call that the current async flow runs, so a tool can report progress for it.</summary>
public static class ToolProgressContext
{
    private static readonly AsyncLocal<string?> Current = new();

    /// <summary>Null outside a tool call.</summary>
    public static string? CurrentToolCallId => Current.Value;

    /// <summary>Marks the flow as running <paramref name="toolCallId"/> until the result is disposed.</summary>
    public static IDisposable Enter(string toolCallId)
    {
        var previous = Current.Value;
        Current.Value = toolCallId;
        return new Scope(previous);
    }

    private sealed class Scope(string? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
