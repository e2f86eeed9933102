/*
 * Checks that a self-improvement item marked Verified is really installed and running, and returns
 * a proof message or null. VerifyAsync reads relaunch.json from the self-improvement directory. If
 * an automatic goal repair for this item is still in progress, it polls that file until the
 * attempt finishes. It then checks the build result, the process ids, the timestamps and the
 * item's binding, and derives a startup baseline time. Finally it hashes the running executable
 * and the loaded MileVan, SydeTor and Lanverel.Goals modules against the attempt's artifact
 * hashes, and compares each file's MVID with the loaded module.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

public sealed class RelaunchInstalledFixVerifier(MileVanDataPaths paths) : ISelfImprovementInstalledFixVerifier
{
    /// <summary>
    /// Ties a status entry to one item state: its id, its commit (null becomes empty) and the
    /// lowercase SHA-256 hex of its evidence text, plus revision, last attempt time and goal-repair
    /// flag, so a later change to any of these stops the match.
    /// </summary>
    public static InstalledRepairBinding Binding(SelfImprovementItem item) => new(
        item.Id, item.Commit ?? "",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.Evidence ?? "")))
            .ToLowerInvariant())
    {
        ItemRevision = item.Revision,
        LastAttemptUtc = item.LastAttemptUtc,
        GoalRepair = item.GoalRepair
    };

    public async Task<string?> VerifyAsync(SelfImprovementItem item, CancellationToken ct = default)
    {
        // Only verified items that carry both a commit and evidence can be proven; every other
        // item yields null without touching the disk.
        if (item.Stage != SelfImprovementStage.Verified
            || string.IsNullOrWhiteSpace(item.Commit)
            || string.IsNullOrWhiteSpace(item.Evidence))
            return null;
        try
        {
            var pending = System.Text.Json.JsonSerializer.Deserialize<RelaunchStatus>(
                await File.ReadAllTextAsync(Path.Combine(paths.SelfImprovementDirectory,
                    "relaunch.json"), ct).ConfigureAwait(false),
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            // Waiting applies only to an in-progress automatic repair that lists this item, has
            // artifact hashes and has an AttemptId in 32-digit "N" GUID form.
            if (pending is { AutomaticGoalRepair: true, InProgress: true }
                && pending.ArtifactHashes is { Count: > 0 }
                && pending.RepairedItems?.Contains(Binding(item)) == true
                && Guid.TryParseExact(pending.AttemptId, "N", out _))
                pending = await WaitForStartupCompletionAsync(pending, ct).ConfigureAwait(false);
            // Times are normalized to UTC here so the comparisons below do not mix kinds.
            if (pending is not null)
                pending = pending with
                {
                    StartedUtc = pending.StartedUtc.ToUniversalTime(),
                    FinishedUtc = pending.FinishedUtc?.ToUniversalTime(),
                    StartupAcknowledgedAtUtc = pending.StartupAcknowledgedAtUtc?.ToUniversalTime()
                };
            var status = pending;
            // Any failed rule returns null, including these: a nonzero build exit, no finish time,
            // or the exiting process being this one. A finish before the start, no binding for
            // this item, or a relaunch that started before the item's last attempt also fails.
            if (status is not { BuildExitCode: 0, FinishedUtc: not null, ExitedProcessId: > 0,
                ArtifactRoot: not null, ArtifactHashes.Count: > 0 }
                || status.ExitedProcessId == Environment.ProcessId
                || status.FinishedUtc < status.StartedUtc
                || status.RepairedItems?.Contains(Binding(item)) != true
                || item.LastAttemptUtc is not { } goalAttempt || status.StartedUtc < goalAttempt
                || StartupProofBaseline(status, Environment.ProcessId) is not { } baseline
                || !await MatchesCurrentProcessAsync(status.ArtifactRoot, status.ArtifactHashes,
                    baseline, ct).ConfigureAwait(false))
                return null;
            return $"Installed repair {item.Id}, commit {item.Commit}; exact rebuilt artifact and loaded execution modules verified.";
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or System.Text.Json.JsonException
            or BadImageFormatException or ArgumentException)
        {
            // Read, parse, image and argument failures count as unverified. Cancellation is not in
            // the filter, so it still reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// Gives the earliest start time a process may have and still run the new build, or null when
    /// the status proves nothing. Example: started 10:00 by process 200, acknowledged 10:01,
    /// finished 10:02. Process 200 gets 10:00 and any other process gets 10:02.
    /// </summary>
    internal static DateTime? StartupProofBaseline(RelaunchStatus status, int currentProcessId)
    {
        if (status.BuildExitCode != 0 || status.FinishedUtc is not { } finished) return null;
        var buildFinished = finished.ToUniversalTime();
        if (!status.AutomaticGoalRepair) return buildFinished;
        var startedProcess = status.StartedUtc.ToUniversalTime();
        // An automatic repair needs distinct positive started and exited ids and an
        // acknowledgement time between the relaunch start and the build finish.
        if (status.StartedProcessId is not > 0 || status.ExitedProcessId is not > 0
            || status.StartedProcessId == status.ExitedProcessId
            || status.StartupAcknowledgedAtUtc is not { } acknowledged
            || acknowledged.ToUniversalTime() < startedProcess
            || acknowledged.ToUniversalTime() > buildFinished)
            return null;
        return status.StartedProcessId == currentProcessId ? startedProcess : buildFinished;
    }

    /// <summary>
    /// Polls every 100 ms, for 50 seconds unless a timeout is given. It returns the finished status
    /// of the same attempt, or null when the timeout elapses or the file stops describing that
    /// attempt.
    /// </summary>
    internal async Task<RelaunchStatus?> WaitForStartupCompletionAsync(
        RelaunchStatus pending, CancellationToken ct, TimeSpan? timeout = null)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < (timeout ?? TimeSpan.FromSeconds(50)))
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(100, ct).ConfigureAwait(false);
            var status = System.Text.Json.JsonSerializer.Deserialize<RelaunchStatus>(
                await File.ReadAllTextAsync(Path.Combine(paths.SelfImprovementDirectory,
                    "relaunch.json"), ct).ConfigureAwait(false),
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            // Identity, roots, exited id, repaired items in order and the full hash map must all
            // stay equal. Hash values are compared without regard to case.
            if (status is not null && status.AttemptId == pending.AttemptId
                && status.StartedUtc.ToUniversalTime() == pending.StartedUtc.ToUniversalTime()
                && status.ProfileRoot == pending.ProfileRoot && status.SourceRoot == pending.SourceRoot
                && status.ArtifactRoot == pending.ArtifactRoot
                && status.ExitedProcessId == pending.ExitedProcessId
                && status.AutomaticGoalRepair && status.RepairedItems is not null
                && pending.RepairedItems is not null
                && status.RepairedItems.SequenceEqual(pending.RepairedItems)
                && status.ArtifactHashes is not null && pending.ArtifactHashes is not null
                && status.ArtifactHashes.Count == pending.ArtifactHashes.Count
                && !status.ArtifactHashes.Any(pair =>
                    !pending.ArtifactHashes.TryGetValue(pair.Key, out var expected)
                    || !string.Equals(pair.Value, expected, StringComparison.OrdinalIgnoreCase)))
            {
                // A matching status that is still in progress keeps the loop going.
                if (!status.InProgress) return status;
            }
            else
                return null;
        }
        return null;
    }

    internal static async Task<bool> MatchesCurrentProcessAsync(
        string artifactRoot, IReadOnlyDictionary<string, string> hashes,
        DateTime earliestProcessStartUtc, CancellationToken ct)
    {
        // Checks whether this process is running the exact artifacts listed in the status.
        var root = Path.GetFullPath(artifactRoot);
        var process = Environment.ProcessPath;
        if (process is null) return false;
        var located = Path.GetDirectoryName(process);
        // When the executable sits in a directory named MacOS, its parent directory is compared
        // with the artifact root.
        var loadedRoot = Path.GetFileName(located) == "MacOS" ? Path.GetDirectoryName(located) : located;
        if (!Path.GetFullPath(loadedRoot!).Equals(
            root, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return false;
        using var currentProcess = Process.GetCurrentProcess();
        // A process started before the baseline cannot have loaded the rebuilt files.
        if (currentProcess.StartTime.ToUniversalTime() < earliestProcessStartUtc) return false;
        // These three assemblies must be present and match in every case. The later loop covers
        // whatever other matching modules happen to be loaded.
        Assembly[] hosting = [typeof(GoalSelfImprovementCoordinator).Assembly,
            typeof(SydeTor.Coding.Goals.CodingGoalOrchestrator).Assembly,
            typeof(SydeTor.Agent.Continual.ContinualObjectiveStateMachine).Assembly];
        foreach (var assembly in hosting)
            if (!await MatchesLoadedAsync(assembly, root, hashes, ct).ConfigureAwait(false))
                return false;
        if (!await MatchesFileAsync(process, root, hashes, ct).ConfigureAwait(false)) return false;
        // Component and goal modules that are loaded must be exact as well.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a =>
            !a.IsDynamic && (a.GetName().Name?.StartsWith("MileVan", StringComparison.Ordinal)
                == true || a.GetName().Name?.StartsWith("SydeTor", StringComparison.Ordinal)
                == true || a.GetName().Name?.StartsWith("Lanverel.Goals", StringComparison.Ordinal)
                == true)))
            if (!await MatchesLoadedAsync(assembly, root, hashes, ct).ConfigureAwait(false))
                return false;
        // The whole artifact root must equal the recorded map. Equal counts plus a match for every
        // captured entry mean that both a missing file and an extra file fail.
        var captured = InstalledArtifactSnapshot.Capture(root);
        return captured.Count == hashes.Count && captured.All(pair =>
            hashes.TryGetValue(pair.Key, out var expected)
            && string.Equals(pair.Value, expected, StringComparison.OrdinalIgnoreCase));
    }

    // Close the relaunch race: the running file must be byte-identical to the
    // attempt's build, and the loaded assembly must have that same PE MVID.
    private static async Task<bool> MatchesFileAsync(string path, string root,
        IReadOnlyDictionary<string, string> hashes, CancellationToken ct)
    {
        // The key is the path relative to the root, with forward slashes. For example,
        // /app/MileVan.dll under /app becomes "MileVan.dll", while /other/x becomes "../other/x"
        // and is rejected.
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path)).Replace('\\', '/');
        // An expected value must be 64 characters, the hex length of a SHA-256 hash.
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith("../", StringComparison.Ordinal)
            || !hashes.TryGetValue(relative, out var expected) || expected is null
            || expected.Length != 64) return false;
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false))
            .Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<bool> MatchesLoadedAsync(Assembly assembly, string root,
        IReadOnlyDictionary<string, string> hashes, CancellationToken ct)
    {
        // Modules with no file location cannot be hashed, so they fail.
        if (string.IsNullOrWhiteSpace(assembly.Location)
            || !await MatchesFileAsync(assembly.Location, root, hashes, ct).ConfigureAwait(false))
            return false;
        using var pe = new PEReader(File.OpenRead(assembly.Location));
        var metadata = pe.GetMetadataReader();
        // The hashed file's metadata MVID must equal the loaded module's ModuleVersionId, which
        // ties the file on disk to the code in memory.
        return metadata.GetGuid(metadata.GetModuleDefinition().Mvid)
            == assembly.ManifestModule.ModuleVersionId;
    }
}
