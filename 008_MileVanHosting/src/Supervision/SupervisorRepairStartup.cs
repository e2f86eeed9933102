/*
 * Decides at startup whether this process counts as a verified automatic goal-repair relaunch. A
 * true acknowledgment settles it. Otherwise relaunch.json from the self-improvement directory is
 * read and must describe a repair for this profile that a different process started. Two proofs
 * are then accepted: a successful build whose hashes match the running process, or a failed build
 * whose fallback to the previous app was verified in order. Listed I/O, JSON, argument and
 * image-format errors yield false.
 */
using MileVan.Hosting.Improvement;
using System.Text.Json;
using System.Threading.Channels;

namespace MileVan.Hosting.Supervision;

/// <summary>Checks at startup whether this process is the verified result of an automatic goal repair relaunch.</summary>
public static class SupervisorRepairStartup
{
    public static async Task<bool> VerifyAsync(MileVanDataPaths paths, Task<bool> acknowledgment, CancellationToken ct = default)
    {
        // Waiting honours ct, so cancellation throws rather than returning false.
        if (await acknowledgment.WaitAsync(ct).ConfigureAwait(false))
        {
            return true;
        }

        try
        {
            var file = Path.Combine(paths.SelfImprovementDirectory, "relaunch.json");
            // A missing file, or one over 16 MiB (16,777,216 bytes), is rejected before it is
            // read.
            if (!File.Exists(file) || new FileInfo(file).Length > 16 * 1024 * 1024)
            {
                return false;
            }

            var status = JsonSerializer.Deserialize<RelaunchStatus>(
                await File.ReadAllTextAsync(file, ct).ConfigureAwait(false), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // The attempt id must be 32 hex digits without hyphens, and the exited process id must
            // be positive and not this process; profile paths compare case-insensitively only on
            // Windows.
            if (status is null || !status.AutomaticGoalRepair || status.ArtifactRoot is null || status.ProfileRoot is null ||
                status.ExitedProcessId is not > 0 || status.ExitedProcessId == Environment.ProcessId ||
                !Guid.TryParseExact(status.AttemptId, "N", out _) ||
                !string.Equals(
                    Path.GetFullPath(status.ProfileRoot), paths.RootDirectory,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                return false;
            }

            // Successful-build path: the installed artifact hashes must match the current process
            // against the strict baseline.
            if (status.BuildExitCode == 0 && status.ArtifactHashes is { Count: > 0 } &&
                RelaunchInstalledFixVerifier.StartupProofBaseline(
                    status, Environment.ProcessId) is { } strictBaseline)
            {
                return await RelaunchInstalledFixVerifier
                    .MatchesCurrentProcessAsync(
                        status.ArtifactRoot, status.ArtifactHashes, strictBaseline, ct)
                    .ConfigureAwait(false);
            }

            // Failed-build path: started 10:00, finished 10:05, fallback 10:06, now 10:07 passes;
            // a fallback at 10:04 or in the future fails.
            if (status is
                {
                    BuildExitCode: not null and not 0,
                    FinishedUtc: { } failedFinished,
                    FallbackVerifiedAtUtc: { } fallbackVerified,
                    PreviousArtifactHashes: { Count: > 0 }
                } &&
                failedFinished.ToUniversalTime() >= status.StartedUtc.ToUniversalTime() &&
                fallbackVerified.ToUniversalTime() >= failedFinished.ToUniversalTime() &&
                fallbackVerified.ToUniversalTime() <= DateTime.UtcNow)
            {
                return await new PreviousAppActivationVerifier()
                    .VerifyAsync(status, ct).ConfigureAwait(false);
            }

            // A status fitting neither path is not accepted as a verified relaunch.
            return false;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or BadImageFormatException)
        {
            // Exceptions of other types still propagate to the caller.
            return false;
        }
    }
}
