namespace SydeTor.Agent.Runtime;

/// <summary>
/// Keeps the current turn in an async-local slot shared by every instance, so a tool reached
/// through any path sees the turn that called it, and concurrent turns stay apart.
/// </summary>
public sealed class AsyncLocalCurrentTurnContextAccessor : ICurrentTurnContextAccessor
{
    private static readonly AsyncLocal<CurrentTurnContext?> Slot = new();

    /// <summary>The turn the current flow runs, without an instance.</summary>
    public static CurrentTurnContext? Ambient => Slot.Value;

    public CurrentTurnContext? Current
    {
        get => Slot.Value;
        set => Slot.Value = value;
    }
}
