using System.Text.Json;
using System.Security.Cryptography;
using SydeTor.Coding;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Desktop completion: merges judged, build-clean, user-approved
/// self-improvement work into the installed binary while the loop is
/// asleep — build into a staging directory first, then a locked copy + exact
/// verification of the installed binary. If the exact artifact cannot
/// be installed or verified, the original executable remains untouched and
/// the same rebuilt artifacts may be applied by the offline fallback manager.
/// Planning and execution are separated: RebuildPlan is a pure dry run
/// (nothing committed, no network); Execute builds into the staging
/// directory and tells the caller what to do next — the actual file
/// replacement happens OUT of the mission context (post-exit), the same
/// deferred pattern skill self-import already uses.
/// </summary>
public sealed record RebuildPlan(
    bool Possible,
    string Message,
    string RepositoryRoot,
    string ExecutablePath,
    string Layout,
    string BuildCommand,
    IReadOnlyList<string> BuildArguments)
{
    /// <summary>The exact commit that will be installed as the next MileVan version.</summary>
    public string? InstallBundlePath { get; init; }
    public string? StagingArtifactsPath { get; init; }

    /// <summary>
    /// When Possible is false, only Message is returned. Arguments containing a space are wrapped
    /// in double quotes. For example, BuildCommand "dotnet" with arguments ["build", "C:\My
    /// Repo\App.csproj"] gives: dotnet build "C:\My Repo\App.csproj". An empty argument list leaves
    /// a trailing space after the command.
    /// </summary>
    public string Describe() => Possible
        ? BuildCommand + " " + string.Join(' ', BuildArguments.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a))
        : Message;
}

public sealed record MergeOutcome(SelfImprovementItem Item, bool Merged, string Message);

/// <summary>
/// Status of the most recent merge+rebuild handoff, written next to the
/// restart flag so the next launch (and the self agent) can see what was
/// merged and whether the rebuild succeeded.
/// </summary>
public sealed record RelaunchStatus(
    DateTime StartedUtc,
    IReadOnlyList<string> Merged,
    string Command,
    int? BuildExitCode,
    DateTime? FinishedUtc,
    string LogPath)
{
    /// <summary>
    /// InProgress is derived from BuildExitCode and FinishedUtc, so it is left out of the JSON. A
    /// status with either of them set counts as finished, even if the other is still null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool InProgress => BuildExitCode is null && FinishedUtc is null;

    /// <summary>Durable repair work proven in a new source revision and exactly instantiated as a new binary.</summary>
    public IReadOnlyList<InstalledRepairBinding> RepairedItems { get; init; } = Array.Empty<InstalledRepairBinding>();

    /// <summary>Immutable staging root containing only this exact proof set and its freshly built artifacts.</summary>
    public string? ArtifactRoot { get; init; }

    /// <summary>Relative path -> SHA-256 for the staged executable, support files and managed assemblies.</summary>
    public IReadOnlyDictionary<string, string>? ArtifactHashes { get; init; }

    public int? ExitedProcessId { get; init; }

    /// <summary>Identifies the rebuild attempt across recovery polls and process restarts.</summary>
    public string? AttemptId { get; init; }

    public bool AutomaticGoalRepair { get; init; }

    /// <summary>Source root together with staged support/runtime files replaces the current executable profile.</summary>
    public string? ProfileRoot { get; init; }

    public string? SourceRoot { get; init; }

    /// <summary>Previous source-executable hashes retained as a rollback target.</summary>
    public IReadOnlyDictionary<string, string>? PreviousArtifactHashes { get; init; }

    public DateTime? FallbackVerifiedAtUtc { get; init; }

    /// <summary>
    /// Last externally visible recovery phase. Written before filesystem handoff and before startup handoff,
    /// so the offline fallback can distinguish "no child ever started" from "child died during startup".
    /// </summary>
    public string? FailurePhase { get; init; }

    public DateTime? StartupAcknowledgedAtUtc { get; init; }
    public int? StartedProcessId { get; init; }

    /// <summary>The recovery phase a repair activation reached.</summary>
    public RelaunchPhase? Phase { get; init; }

    /// <summary>How the activation ended ("rejected" when the repaired build was not installed).</summary>
    public string? Result { get; init; }

    /// <summary>The process the activation was to replace.</summary>
    public int TargetProcessId { get; init; }

    /// <summary>The app root that was running before the activation, kept as its rollback target.</summary>
    public string? PreviousArtifactRoot { get; init; }

    /// <summary>The signing identity the repaired app is expected to carry when it starts.</summary>
    public string? ExpectedIdentity { get; init; }
}

/// <summary>Where a repair activation stopped.</summary>
public enum RelaunchPhase
{
    /// <summary>The repaired build failed, so the previous app was restored.</summary>
    RepairBuildFailed,
}
