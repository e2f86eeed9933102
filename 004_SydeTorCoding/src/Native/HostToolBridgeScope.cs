namespace SydeTor.Coding.Native;

/// <summary>
/// Marks the work of a native agent's bridged tool request (a listing or a call through
/// <see cref="HostToolBridgeBroker"/>), whose tool set is pinned for its turn.
/// </summary>
public static class HostToolBridgeScope
{
    private static readonly AsyncLocal<bool> Current = new();

    /// <summary>True while the running code serves a bridged request.</summary>
    public static bool Active => Current.Value;

    /// <summary>Marks the calling flow until the returned scope is disposed.</summary>
    internal static IDisposable Enter()
    {
        var outer = Current.Value;
        Current.Value = true;
        return new Exit(outer);
    }

    private sealed class Exit(bool outer) : IDisposable
    {
        public void Dispose() => Current.Value = outer;
    }
}
