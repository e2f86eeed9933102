using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MileVan.Hosting.Goals;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Records a repair-selected successor only after that exact app version actually starts.
/// Relaunch can restore the previous app without starting a selected successor, and the
/// repair-started event also fires for unrelated process restarts. A fresh ownership
/// marker inside the running app root therefore becomes the host's start acknowledgment.
/// </summary>
public static class GoalRepairStartupAcknowledgment
{
    public static Task<bool> TryAcknowledgeAsync(MileVanDataPaths paths, CancellationToken ct = default)
        => Task.Run(async () =>
        {
            // The status must match this executable and this process's start time. This keeps an
            // unrelated restart from being taken for the repair start.
            var status = await RepairActivationStatusStore.GetMatchingAsync(paths.RepairActivationStatusFilePath,
                Environment.ProcessPath!, Process.GetCurrentProcess().StartTime.ToUniversalTime(), ct)
                .ConfigureAwait(false);
            if (status is null) return false;
            var markerPath = Path.Combine(status.ArtifactRoot, GeneratedAppOut.RepairStartupOwnershipFileName);
            // A missing marker file means the start has not been acknowledged yet.
            byte[] bytes;
            try { bytes = await File.ReadAllBytesAsync(markerPath, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return false; }
            var marker = JsonSerializer.Deserialize<RepairStartupAcknowledgment>(bytes, new JsonSerializerOptions(GeneratedAppOut.ManifestJson));
            // The hash covers the marker's raw bytes. It must equal the hash the attempt recorded
            // for the marker file.
            var currentHash = SelfImprovementFingerprints.StableHash(SHA256.HashData(bytes));
            // A marker from another attempt or process is rejected. So is one stamped more than 10
            // minutes from the current UTC time in either direction.
            if (marker is null || !string.Equals(marker.AttemptId, status.AttemptId, StringComparison.Ordinal) ||
                marker.ProcessId != Environment.ProcessId ||
                Math.Abs((marker.AcknowledgedAtUtc - DateTime.UtcNow).TotalMinutes) > 10 ||
                !currentHash.Equals(status.ArtifactHashes!.TryGetValue(GeneratedAppOut.RepairStartupOwnershipFileName, out var expected) ? expected : null, StringComparison.Ordinal))
                return false;
            // The start is recorded only after every check above has passed.
            await HostedGeneratedAppRetirementService.RecordRepairStartedAsync(
                paths.InstallRoot ?? paths.RootDirectory,
                new GeneratedApp(Path.Combine(status.ArtifactRoot, GeneratedAppOut.ManifestFileName),
                    status.ArtifactHashes, status.ArtifactRoot),
                status.ExpectedIdentity, ct).ConfigureAwait(false);
            return true;
        }, ct);
}

/// <summary>Ownership marker written into the app root of a repair start.</summary>
internal sealed record RepairStartupAcknowledgment(
    string AttemptId,
    int ProcessId,
    DateTime AcknowledgedAtUtc,
    System.Collections.Generic.IReadOnlyDictionary<string, string> ArtifactHashes);
