/*
 * Tests how receipt compaction options are bound from configuration and how a compaction report
 * totals its per-goal results.
 */
using Microsoft.Extensions.Configuration;
using MileVan.Hosting.Goals;
using SydeTor.Agent.Continual;

namespace MileVan.Tests.Goals;

public sealed class GoalReceiptCompactionOptionsTests
{
    /// <summary>
    /// Builds an in-memory configuration from key/value pairs.
    /// </summary>
    private static IConfiguration Config(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value)))
            .Build();

    [Fact]
    public void Configured_values_bind_and_an_invalid_one_falls_back_to_every_default()
    {
        var bound = GoalReceiptCompactionOptions.Read(Config(
            ("Goals:ReceiptCompaction:Interval", "01:00:00"),
            ("Goals:ReceiptCompaction:Retention:MinimumTextLength", "2048")));
        Assert.Equal(TimeSpan.FromHours(1), bound.Interval);
        Assert.Equal(2048, bound.Retention.MinimumTextLength);

        // A share of 1.5 is invalid. All options then revert to defaults, so even the valid
        // one-hour interval becomes six hours.
        var fallback = GoalReceiptCompactionOptions.Read(Config(
            ("Goals:ReceiptCompaction:Interval", "01:00:00"),
            ("Goals:ReceiptCompaction:VacuumMinimumDeadShare", "1.5")));
        Assert.Equal(TimeSpan.FromHours(6), fallback.Interval);
        Assert.Equal(0.25, fallback.VacuumMinimumDeadShare);
    }

    [Fact]
    public void A_report_counts_held_and_changed_goals_and_the_log_bytes_released()
    {
        // A goal held as active: nothing compacted, and 500 before and 500 after.
        var held = new GoalReceiptCompactionResult(Guid.NewGuid(), ContinualReceiptRetentionHold.GoalActive, 0, 0, 500, 500, false,
            new Dictionary<ContinualReceiptRetentionHold, int>());
        // A changed goal: 3 receipts and 9000 compacted, going from 10,000 down to 6,000.
        var shrunk = new GoalReceiptCompactionResult(Guid.NewGuid(), ContinualReceiptRetentionHold.None, 3, 9000, 10_000, 6_000, true,
            new Dictionary<ContinualReceiptRetentionHold, int>());
        var report = new GoalReceiptCompactionReport(DateTimeOffset.UtcNow, TimeSpan.Zero, [held, shrunk], Manual: true);

        Assert.Equal(1, report.GoalsHeld);
        Assert.Equal(1, report.GoalsChanged);
        // 4,000 is the changed goal's drop from 10,000 to 6,000; the held goal's 500 and 500 add
        // nothing.
        Assert.Equal(4_000, report.LogBytesReleased);
    }
}
