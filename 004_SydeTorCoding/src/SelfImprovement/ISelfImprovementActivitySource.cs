using SydeTor.Services;

namespace SydeTor.Coding.SelfImprovement;

/// <summary>
/// Something currently occupying the single worker, by name. The flywheel must never start a
/// cycle while this is non-empty: a second mission would refuse on the robot's own singleton
/// (N-045) and strand the cycle exactly when it most needs to run.
///
/// Returns short HUMAN-READABLE reasons (e.g. "operator mission: <id>") for display, NOT a
/// general occupancy predicate. Emptiness here does not capture shared-runner mutual
/// exclusion: report-shape work takes the SAME admission claim as the cycle host
/// (CodingMissionRunner.StartReportShapeWorkAsync -> TryClaimSlot), so the shared
/// mission/report claim slot is what actually excludes it -- the host throws and this
/// flywheel parks (admission_refused), never racing the report. BusyReasons draws no
/// report/cycle distinction and makes no wait/busy decision; the read-model distinction
/// between report work and a self-improvement cycle comes from the mission detail's
/// operation (ReportOperations in work-state.js). No call site branches on this list's
/// contents.
/// </summary>
public interface ISelfImprovementActivitySource
{
    /// <summary>
    /// Intended for display only; nothing branches on its contents, and an empty list does not show
    /// that the shared claim slot is free.
    /// </summary>
    IReadOnlyList<string> BusyReasons();
}
