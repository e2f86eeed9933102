using SydeTor.Agent.Continual;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting.Goals;

/// <summary>
/// How aggressively goal receipts are compacted and how much free space accumulates before the rewrite
/// is worth paying for.
///
/// <para>Bound from <see cref="SectionName"/>.</para>
///
/// <para><b>No receipt is deleted, and no goal row is.</b> Compaction replaces a receipt's cosmetic
/// <c>Content</c> string with the receipt's own meaning (see
/// <see cref="SydeTor.Agent.Continual.ContinualReceiptRetention"/>), reclaims the rest through
/// SQLite's free list, and — only when the saving justifies a whole-file rewrite — calls
/// <c>VACUUM</c>.</para>
/// </summary>
public sealed class GoalReceiptCompactionOptions
{
    /// <summary>The configuration section these options bind from.</summary>
    public const string SectionName = "Goals:ReceiptCompaction";

    /// <summary>
    /// Which receipts count as settled, and how much of each one is kept as an excerpt.
    /// </summary>
    public ContinualReceiptRetentionOptions Retention { get; set; } = new();

    /// <summary>How long after the last pass another pass waits absent a manual trigger.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>
    /// The least free space (dead pages, bytes) that justifies a <c>VACUUM</c>. Default 4 MiB.
    /// </summary>
    public long VacuumMinimumDeadBytes { get; set; } = 4L * 1024 * 1024;

    /// <summary>
    /// The share of the whole file that must be free space before a <c>VACUUM</c> is worth running,
    /// held alongside <see cref="VacuumMinimumDeadBytes"/>.
    /// </summary>
    public double VacuumMinimumDeadShare { get; set; } = 0.25;

    /// <summary>
    /// bytes of files in the goals folder Lanverel Code does not own, below which they are not reported.
    /// Default <c>64&#160;MiB</c>; zero turns the warning off.
    /// </summary>
    public long StrayWarningBytes { get; set; } = 64L * 1024 * 1024;

    /// <summary>
    /// Reads the options from <see cref="SectionName"/>. When any value is unparseable or makes no
    /// sense (≤ 0 interval, a negative byte count, a share outside [0,1]), a warning names the reason
    /// and the defaults are used for every value.
    /// </summary>
    public static GoalReceiptCompactionOptions Read(IConfiguration? configuration, ILogger? logger = null)
    {
        var options = new GoalReceiptCompactionOptions();
        // No configuration means defaults, returned without validation.
        if (configuration is null)
        {
            return options;
        }

        try
        {
            // Bind throws InvalidOperationException for a value it cannot convert, which the
            // filter below catches.
            configuration.GetSection(SectionName).Bind(options);
            options.Validate();
            return options;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidOperationException or FormatException)
        {
            logger?.LogWarning(
                "The {Section} settings are invalid ({Error}); the defaults are used.",
                SectionName,
                ex.Message);
            // A fresh instance, because Bind may already have written some values before the
            // failure.
            return new GoalReceiptCompactionOptions();
        }
    }

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> for a value that cannot mean what it says.</summary>
    public void Validate()
    {
        Retention.Validate();
        // Zero is rejected too, since IsDue would then find every moment due.
        if (Interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(Interval));
        }

        if (VacuumMinimumDeadBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(VacuumMinimumDeadBytes));
        }

        // NaN fails both comparisons, so it needs its own pattern.
        if (VacuumMinimumDeadShare is < 0d or > 1d or double.NaN)
        {
            throw new ArgumentOutOfRangeException(nameof(VacuumMinimumDeadShare));
        }

        // Zero is valid and turns the stray warning off.
        if (StrayWarningBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(StrayWarningBytes));
        }
    }
}
