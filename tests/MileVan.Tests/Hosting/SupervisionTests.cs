/*
 * Covers the supervision store and its users. The tests check generation-checked control changes,
 * state bound to its profile, and one owning app host per profile with a heartbeat. They also
 * check attention notices tied to a condition and the watchdog's restart and hold logic. Each test
 * uses a temporary profile. A fake process control lets the watchdog test count starts without
 * launching anything.
 */
using MileVan.Hosting.Supervision;
using SydeTor.Coding.Supervision;

namespace MileVan.Tests.Hosting;

public class SupervisionTests
{
    [Fact]
    public async Task Control_changes_are_generation_checked_and_state_stays_with_its_profile()
    {
        using var profile = new TempProfile();
        Directory.CreateDirectory(profile.Paths.RootDirectory);
        var store = new SupervisionStore(profile.Paths);

        // Control calls pass the generation they read. This first call passes 0 and moves the
        // store to generation 1.
        var observing = await store.ControlAsync(0, SupervisionMode.Observe, []);
        Assert.Equal((1L, SupervisionMode.Observability, "Supervision is observing; no automatic continuation or restart."),
            (observing.Generation, observing.Mode, observing.Status));
        // Generation 0 is now stale, so this change is refused. The next call has the right
        // generation but names an external owner, and it is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.ControlAsync(0, SupervisionMode.Managed));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.ControlAsync(1, SupervisionMode.Managed, externalOwner: "cli"));
        var managed = await store.ControlAsync(1, SupervisionMode.Managed);
        // Events holds 2 entries after the two accepted control changes.
        Assert.Equal((SupervisorExit.Running, 2), (managed.Exit, managed.Events.Count));
        // An adopted goal that no longer exists cannot be repaired; an unadopted one can.
        Assert.True(await store.AllowsRepairAsync(Guid.NewGuid()));

        using var other = new TempProfile();
        Directory.CreateDirectory(Path.Combine(other.Paths.RootDirectory, "supervision"));
        File.Copy(Path.Combine(store.DirectoryPath, "state.json"), Path.Combine(other.Paths.RootDirectory, "supervision", "state.json"));
        // The copied state.json is refused by a store for another profile, so state cannot be
        // moved between profiles by copying the file.
        await Assert.ThrowsAsync<InvalidDataException>(() => new SupervisionStore(other.Paths).ReadAsync());
        // Installing the watchdog registration is expected to throw PlatformNotSupportedException
        // here.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => WatchdogRegistration.InstallAsync("/usr/bin/true", profile.Paths.RootDirectory));
    }

    [Fact]
    public async Task One_app_host_owns_a_profiles_supervision_heartbeat_and_records_its_intentional_close()
    {
        using var profile = new TempProfile();
        Directory.CreateDirectory(profile.Paths.RootDirectory);
        var store = new SupervisionStore(profile.Paths);
        await using var host = new SupervisorRuntime(store, ui => ui(), _ => Task.CompletedTask);
        await using var second = new SupervisorRuntime(new SupervisionStore(profile.Paths), ui => ui(), _ => Task.CompletedTask);
        // Both runtimes share one profile. Only the first becomes the owner, and the second
        // reports why it is not.
        Assert.Equal((true, false, "Another app host owns this profile's supervision."), (host.OwnsProfile, second.OwnsProfile, second.Error));

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while ((await store.ReadAsync()).Host is null && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.Equal(Environment.ProcessId, (await store.ReadAsync()).Host?.ProcessId);
        // The non-owner cannot record an exit. Only the owning host's intentional close reaches
        // the store.
        Assert.False(await second.ExitAsync(SupervisorExit.IntentionalClose));
        Assert.True(await host.ExitAsync(SupervisorExit.IntentionalClose));
        Assert.Equal(SupervisorExit.IntentionalClose, (await store.ReadAsync()).Exit);
    }

    [Fact]
    public async Task Attention_is_notified_once_per_condition_and_cleared_with_it()
    {
        using var profile = new TempProfile();
        Directory.CreateDirectory(profile.Paths.RootDirectory);
        var store = new SupervisionStore(profile.Paths);
        await store.ControlAsync(0, SupervisionMode.Managed);
        var notified = new List<string>();
        var cleared = 0;
        var attention = new SupervisorAttention(store, (m, _) => { notified.Add(m); return Task.CompletedTask; }, _ => { cleared++; return Task.CompletedTask; });

        await store.UpdateAsync(s => s with { RecoveryHeld = true });
        await attention.CheckAsync();
        // The second check sees the same held condition and does not notify again.
        await attention.CheckAsync();
        Assert.Single(notified);
        await store.UpdateAsync(s => s with { RecoveryHeld = false });
        await attention.CheckAsync();
        Assert.Equal(1, cleared);
        // Clearing the condition runs the clear callback once and resets AttentionNotifiedKey to
        // null.
        Assert.Null((await store.ReadAsync()).AttentionNotifiedKey);
    }

    /// <summary>
    /// Fake process control. Alive is what the liveness check reports, and Started counts
    /// StartExact calls. Each call returns a host whose Instance is "starting-" plus the token.
    /// </summary>
    private sealed class Processes : ISupervisedProcessControl
    {
        public bool Alive = true;
        public int Started;
        public bool IsExactProcessAlive(SupervisorHost host) => Alive;
        public bool ArtifactMatches(SupervisionState state) => true;
        public Task VerifyArtifactAsync(string executable, CancellationToken ct) => Task.CompletedTask;
        public void StopExact(SupervisorHost host) => Alive = false;
        public SupervisorHost StartExact(SupervisionState state, string token)
        {
            Started++;
            return new("starting-" + token, 42, 0, state.Executable!, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 0);
        }
    }

    [Fact]
    public async Task The_watchdog_restarts_a_silent_app_and_holds_recovery_after_three_attempts()
    {
        using var profile = new TempProfile();
        Directory.CreateDirectory(profile.Paths.RootDirectory);
        var store = new SupervisionStore(profile.Paths);
        await store.ControlAsync(0, SupervisionMode.Managed);
        // Heartbeat times five minutes in the past make the recorded host look silent to the
        // engine.
        var old = DateTimeOffset.UtcNow.AddMinutes(-5);
        var processes = new Processes();
        var engine = new WatchdogEngine(store, processes, () => false, null);

        await store.UpdateAsync(s => s with { Executable = "/apps/MileVan", Host = new("h1", 7, 0, "/apps/MileVan", old, old, 3) });
        // The first tick restarts the app: one start, Restarts becomes 1, and the new host's
        // Instance carries the stored startup token.
        await engine.TickAsync();
        var restarted = await store.ReadAsync();
        Assert.Equal((1, 1), (processes.Started, restarted.Restarts));
        Assert.Equal("starting-" + restarted.StartupToken, restarted.Host!.Instance);

        // The installer owns the app: nothing is done.
        await store.UpdateAsync(s => s with { Host = new("h2", 8, 0, "/apps/MileVan", old, old, 1), NextRestartAt = null });
        // This engine's delegate returns true, the case the comment above describes, so the silent
        // host is left alone and Started stays 1.
        await new WatchdogEngine(store, processes, () => true, null).TickAsync();
        Assert.Equal(1, processes.Started);

        // With Restarts already at 3, the tick holds recovery instead of starting the app a fourth
        // time.
        await store.UpdateAsync(s => s with { Restarts = 3, NextRestartAt = null });
        await engine.TickAsync();
        Assert.True((await store.ReadAsync()).RecoveryHeld);
        Assert.Equal(1, processes.Started);
    }
}
