namespace SydeTor.Coding.SelfImprovement;

/// <summary>
/// Runs ONE self-improvement cycle as a routed agent mission, holding the repository's
/// mission file claim for its whole duration.
///
/// Background: the repository root resolves through SWARM_REPO_PATH and usually IS the
/// running SydeTor.Coder's source tree. The claim recorded in that tree's worker.lock is
/// what the restart driver reads when deciding to stand down for an in-flight mission, so
/// holding it is what stops the cycle's own end-of-run restart from killing it mid-work
/// (LESSONS G-023).
///
/// This seam is the contract between the flywheel (an ISelfImprovementCycleHost) and the
/// host wiring, which supplies the mission runner and registers it.
/// </summary>
public interface ISelfImprovementCycleHost
{
    /// <summary>
    /// Absolute path of the repository the cycle works in, or null when it cannot be
    /// resolved (SWARM_REPO_PATH unset and the root not discoverable). A cycle must not
    /// start past a null root, otherwise its restart would silently arm nothing.
    /// </summary>
    string ResolveRepositoryRoot();

    /// <summary>
    /// Runs one cycle for a single backlog item. Per the summary above, the mission file claim is
    /// held until this completes, and the root must resolve first.
    /// </summary>
    Task<SelfImprovementCycleResult> RunAsync(
        SelfImprovementItem item,
        SelfImprovementCycleContext context,
        CancellationToken ct);
}

/// <summary>
/// Verified is the zero value, so a default result reads as verified; Unverifiable stays distinct
/// from Failed.
/// </summary>
public enum SelfImprovementCycleOutcome
{
    Verified = 0,
    Failed = 1,
    Unverifiable = 2,
    Cancelled = 3,
    /// <summary>Alias of <see cref="Failed"/>: the cycle ended without a verified fix, and a person should look.</summary>
    NeedsAttention = Failed,
}
