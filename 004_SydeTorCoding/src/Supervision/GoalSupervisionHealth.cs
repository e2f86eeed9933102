namespace SydeTor.Coding.Supervision;

/// <summary>The supervision conditions that need the person.</summary>
public static class GoalSupervisionHealth
{
    /// <summary>How far the interface's last response may trail the app's pulse before it counts as hung.</summary>
    public static readonly TimeSpan InterfaceTimeout = TimeSpan.FromMinutes(2);

    /// <summary>The message for a condition that needs human action, or null when none holds.</summary>
    public static string? Attention(SupervisionState state, DateTimeOffset now)
    {
        if (state.Mode == SupervisionMode.Off) return null;
        if (state.RecoveryHeld)
            return "App recovery stopped after three attempts without sustained healthy operation. Inspect the app, then take over supervision again.";
        // Waiting for a model, a tool or the person is no hang; only a silent interface is.
        if (state.Host is { WaitingForHuman: false } host && now - host.PulseAt < InterfaceTimeout && host.PulseAt - host.UiAt > InterfaceTimeout)
            return "The app's interface has not responded for over two minutes while the app keeps running.";
        return null;
    }
}
