/*
 * Checks that the installed app on disk is the app now running, then rewrites the artifact hashes
 * stored for an active goal supervision so that supervision continues against this build. The
 * public RefreshAsync passes VerifyCurrentAsync as the verifier, plus a recheck that the files
 * still hash the same at publish time. The internal overload first reads a baseline and gives up
 * unless the supervision is active and owned by this executable and instance. It then verifies and
 * publishes inside UpdateAsync only if no stored field moved since the baseline.
 * VerifyCurrentAsync captures the pin before and after its slow checks to catch files changing
 * underneath it.
 */
using MileVan.Hosting.Improvement;
using SydeTor.Coding.Supervision;
using System.Diagnostics;

namespace MileVan.Hosting.Supervision;

/// <summary>Verifies the installed app at startup and refreshes the artifact pin of an active goal supervision.</summary>
public static class SupervisorArtifactStartup
{
    /// <summary>
    /// Capture never sets Signing, so the pin is compared with Signing cleared; record equality
    /// includes Signing, and keeping it would make the recheck fail on macOS.
    /// </summary>
    public static Task<bool> RefreshAsync(
        SupervisionStore store,
        string instance,
        string executable,
        CancellationToken ct)
        => RefreshAsync(
            store, instance, executable,
            token => VerifyCurrentAsync(executable, token),
            ct,
            pin => Capture(executable) == pin with { Signing = null });

    internal static async Task<ArtifactPin> VerifyCurrentAsync(string executable, CancellationToken token)
    {
        // Taken first so the comparisons after each await detect any change made while
        // verification ran.
        var pin = Capture(executable);
        await SupervisorArtifact.VerifyAsync(executable, token).ConfigureAwait(false);
        // For an app bundle the snapshot root is the bundle's Contents directory, otherwise the
        // executable's own directory.
        var root = Path.GetDirectoryName(executable)!;
        var bundle = SupervisorArtifact.Bundle(executable);
        if (bundle is not null)
        {
            root = Path.Combine(bundle, "Contents");
        }

        var installed = InstalledArtifactSnapshot.Capture(root);
        using var process = Process.GetCurrentProcess();

        // Compares the installed snapshot with the running process, using its start time in UTC,
        // and fails loudly when they differ.
        if (!await RelaunchInstalledFixVerifier.MatchesCurrentProcessAsync(
                root, installed, process.StartTime.ToUniversalTime(), token)
            .ConfigureAwait(false))
        {
            throw new InvalidDataException("The running app does not match the verified installed files.");
        }

        // Verification is repeated after the process match, and the pin is recaptured, so a swap
        // between the two checks is rejected.
        await SupervisorArtifact.VerifyAsync(executable, token).ConfigureAwait(false);
        if (Capture(executable) != pin)
        {
            throw new InvalidDataException("The installed app changed during startup verification.");
        }

        // The signing identity is read only on macOS and stays null elsewhere.
        var signing = OperatingSystem.IsMacOS()
            ? await SupervisorArtifact.ReadSigningIdentityAsync(executable, token).ConfigureAwait(false)
            : null;
        if (Capture(executable) != pin)
        {
            throw new InvalidDataException("The installed app changed while reading its publisher.");
        }

        return pin with { Signing = signing };
    }

    /// <summary>
    /// Off macOS the watchdog path and hash are both null; on macOS the watchdog path is resolved
    /// twice, once for the path and once to hash it.
    /// </summary>
    private static ArtifactPin Capture(string executable) => new(
        executable,
        SupervisorArtifact.Hash(executable),
        SupervisorArtifact.Seal(executable),
        OperatingSystem.IsMacOS() ? SupervisorArtifact.WatchdogExecutable(executable) : null,
        OperatingSystem.IsMacOS()
            ? SupervisorArtifact.Hash(SupervisorArtifact.WatchdogExecutable(executable))
            : null);

    /// <summary>
    /// Returns true only when the update was applied and the returned state carries the new pin;
    /// exceptions from verify propagate to the caller.
    /// </summary>
    internal static async Task<bool> RefreshAsync(
        SupervisionStore store,
        string instance,
        string executable,
        Func<CancellationToken, Task<ArtifactPin>> verify,
        CancellationToken ct = default,
        Func<ArtifactPin, bool>? stillMatches = null)
    {
        var baseline = await store.ReadAsync(ct).ConfigureAwait(false);
        // Any failed precondition returns false before any verification work is done, such as an
        // exit already recorded or an unreleased external owner.
        if (baseline.Mode != SupervisionMode.Active ||
            baseline.Exit != SupervisorExit.None ||
            baseline.Executable != executable ||
            baseline.Host?.Executable != executable ||
            baseline.Host.Instance != instance ||
            (OperatingSystem.IsMacOS() &&
             (string.IsNullOrWhiteSpace(baseline.SigningIdentifier) ||
              string.IsNullOrWhiteSpace(baseline.SigningTeam))) ||
            baseline.RecoveryHeld || (baseline.ExternalOwner is not null &&
                                 !baseline.ExternalOwnerReleased))
        {
            return false;
        }

        var pin = await verify(ct).ConfigureAwait(false);
        // When pin.Signing is null, as VerifyCurrentAsync returns off macOS, this passes only if
        // the stored identifier and team are both null.
        if (pin.Executable != executable ||
            pin.Signing?.Identifier != baseline.SigningIdentifier ||
            pin.Signing?.Team != baseline.SigningTeam)
        {
            return false;
        }

        // Set only inside the callback, because the state returned by UpdateAsync alone does not
        // show whether this callback produced it.
        var published = false;
        var state = await store.UpdateAsync(state =>
        {
            // Any stored field that differs from the baseline, or files that no longer match the
            // pin, means something changed since verification, so nothing is written.
            if (state.Generation != baseline.Generation ||
                state.Mode != baseline.Mode ||
                state.Exit != baseline.Exit ||
                state.Host?.Instance != instance ||
                state.Executable != baseline.Executable ||
                state.ExecutableHash != baseline.ExecutableHash ||
                state.BundleSealHash != baseline.BundleSealHash ||
                state.WatchdogExecutable != baseline.WatchdogExecutable ||
                state.SigningIdentifier != baseline.SigningIdentifier ||
                state.SigningTeam != baseline.SigningTeam ||
                state.WatchdogHash != baseline.WatchdogHash ||
                state.RecoveryHeld != baseline.RecoveryHeld ||
                state.ExternalOwner != baseline.ExternalOwner ||
                state.ExternalOwnerReleased !=
                    baseline.ExternalOwnerReleased ||
                (stillMatches is not null && !stillMatches(pin)))
            {
                return null;
            }

            published = true;
            // Only the hashes, seal and watchdog fields are replaced; generation, mode and
            // ownership are carried over unchanged.
            return SupervisionPolicy.Event(state with
                {
                    ExecutableHash = pin.Hash,
                    BundleSealHash = pin.Seal,
                    WatchdogExecutable = pin.Watchdog,
                    WatchdogHash = pin.WatchdogHash
                }, "Verified installed app startup; existing goal supervision continues.",
                DateTimeOffset.UtcNow);
        }, ct).ConfigureAwait(false);
        return published &&
            state.ExecutableHash == pin.Hash && state.BundleSealHash == pin.Seal &&
            state.Host?.Instance == instance &&
            state.WatchdogExecutable == pin.Watchdog &&
            state.WatchdogHash == pin.WatchdogHash &&
            state.Generation == baseline.Generation &&
            state.Mode == SupervisionMode.Active &&
            state.Exit == SupervisorExit.None;
    }

    /// <summary>
    /// Signing sits outside the positional parameters, so Capture leaves it null and
    /// VerifyCurrentAsync attaches it last.
    /// </summary>
    internal sealed record ArtifactPin(
        string Executable, string Hash, string Seal,
        string? Watchdog, string? WatchdogHash
    )
    {
        public SupervisorArtifact.SigningIdentity? Signing { get; init; }
    }
}
