namespace SydeTor.Coding.Supervision;

/// <summary>
/// One watchdog decision: restarts the installed app when managed supervision finds its pulse or
/// interface gone, with backoff, and holds recovery after three restarts without sustained
/// healthy operation. It never acts while an installation owns the app or the artifact does not
/// match its pin.
/// </summary>
public sealed class WatchdogEngine(ISupervisionStateStore store, ISupervisedProcessControl control,
    Func<bool> installationOwned, TimeProvider? time)
{
    /// <summary>Restarts allowed before recovery is held.</summary>
    public const int MaximumRestarts = 3;

    /// <summary>How old the app's pulse may be.</summary>
    public static readonly TimeSpan PulseTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long a started app has to make its first pulse.</summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(90);

    private const string Unverified = "Installed app verification is required.";
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>Checks the app once and restarts it when it is gone or hung.</summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        var state = await store.ReadAsync(ct).ConfigureAwait(false);
        var now = _time.GetUtcNow();
        if (state.Mode != SupervisionMode.Managed || state.Exit != SupervisorExit.None || state.RecoveryHeld
            || state.Executable is null || installationOwned())
            return;
        if (!control.ArtifactMatches(state))
        {
            await store.UpdateAsync(s => s.Status == Unverified ? null : SupervisionPolicy.Event(s, Unverified, now), ct).ConfigureAwait(false);
            return;
        }
        var host = state.Host;
        var alive = host is not null && control.IsExactProcessAlive(host);
        if (alive && host!.Instance.StartsWith("starting-", StringComparison.Ordinal) && now - host.PulseAt < StartupGrace) return;
        var hung = alive && (now - host!.PulseAt > PulseTimeout
            || (!host.WaitingForHuman && host.PulseAt - host.UiAt > GoalSupervisionHealth.InterfaceTimeout));
        if (alive && !hung) return;
        if (state.NextRestartAt is { } next && next > now) return;
        if (state.Restarts >= MaximumRestarts)
        {
            await store.UpdateAsync(s => s.Generation != state.Generation || s.RecoveryHeld ? null
                : SupervisionPolicy.Event(s with { RecoveryHeld = true }, "App recovery stopped after three attempts without sustained healthy operation.", now), ct).ConfigureAwait(false);
            return;
        }
        await control.VerifyArtifactAsync(state.Executable, ct).ConfigureAwait(false);
        // The claim is one write, so two watchdogs cannot both restart the app.
        var token = Guid.NewGuid().ToString("N");
        var claimed = await store.UpdateAsync(s => s.Generation != state.Generation || s.Exit != SupervisorExit.None
            || s.Host != state.Host || s.RestartToken is not null ? null
            : s with { RestartToken = token, Restarts = s.Restarts + 1, NextRestartAt = now + TimeSpan.FromSeconds(30 << s.Restarts) }, ct).ConfigureAwait(false);
        if (claimed.RestartToken != token) return;
        if (alive) control.StopExact(host!);
        var started = control.StartExact(claimed, token);
        await store.UpdateAsync(s => s.RestartToken != token ? null
            : SupervisionPolicy.Event(s with { Host = started, StartupToken = token, RestartToken = null },
                $"The watchdog restarted the app (attempt {s.Restarts} of {MaximumRestarts}).", now), ct).ConfigureAwait(false);
    }
}
