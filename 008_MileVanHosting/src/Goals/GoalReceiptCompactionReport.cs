/*
 * Holds the outcome of one compaction pass and derives its totals from the per-goal results each
 * time they are read, so the totals always match Goals.
 */
using SydeTor.Agent.Continual;

namespace MileVan.Hosting.Goals;

/// <summary>One compaction pass, across every touched goal.</summary>
public sealed record GoalReceiptCompactionReport(
    DateTimeOffset StartedUtc,
    TimeSpan Duration,
    IReadOnlyList<GoalReceiptCompactionResult> Goals,
    bool Manual,
    string? Error = null)
{
    public int ReceiptsCompacted => Goals.Sum(goal => goal.ReceiptsCompacted);
    public long BytesCompacted => Goals.Sum(goal => goal.BytesCompacted);
    /// <summary>
    /// Each goal adds its log size before minus after, so goals going 1000→600 and 500→500 release
    /// 400.
    /// </summary>
    public long LogBytesReleased => Goals.Sum(goal => goal.LogBytesBefore - goal.LogBytesAfter);
    /// <summary>
    /// A goal counts as held when its hold is anything other than None.
    /// </summary>
    public int GoalsHeld => Goals.Count(goal => goal.GoalHold is not ContinualReceiptRetentionHold.None);
    public int GoalsChanged => Goals.Count(goal => goal.Changed);
}
