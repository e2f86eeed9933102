using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SydeTor.Coding.SelfImprovement;

/// <summary>One observation for the backlog: what kind, its title and details, the fingerprint repeats merge on,
/// where it came from and the conversation it was made in; a goal's failure adds its blocker and the goal to resume.</summary>
public sealed record SelfImprovementReport(
    SelfImprovementKind Kind,
    string Title,
    string Details,
    string Fingerprint,
    string Source,
    string? ConversationId,
    Goals.CodingBlocker? Blocker = null,
    Goals.GoalRepairLink? GoalRepair = null);

/// <summary>
/// Files what the harness observes about itself into the self-improvement backlog: a new fingerprint becomes a
/// queued item, a repeat counts another occurrence. <see cref="Reported"/> is raised after each filing.
/// </summary>
public sealed class SelfImprovementReporter(
    ISelfImprovementBacklog backlog,
    Func<SelfImprovementOptions> options,
    ILogger<SelfImprovementReporter>? logger = null)
{
    /// <summary>The backlog reports are filed in.</summary>
    public ISelfImprovementBacklog Backlog { get; } = backlog;

    /// <summary>The settings as they stand now.</summary>
    public SelfImprovementOptions Options => options();

    /// <summary>Raised after a report is filed, with its item and whether the filing created it (false when it counted again).</summary>
    public event Action<SelfImprovementItem, bool>? Reported;

    /// <summary>Files an automatic report and returns the backlog item it created or counted again.</summary>
    public async Task<SelfImprovementItem> ReportAsync(SelfImprovementReport report, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var (item, created) = await Backlog.UpsertByFingerprintAsync(
            report.Fingerprint,
            () => new SelfImprovementItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Fingerprint = report.Fingerprint,
                Kind = report.Kind,
                Stage = SelfImprovementStage.Queued,
                Title = report.Title,
                Details = report.Details,
                Source = report.Source,
                ConversationId = report.ConversationId,
                DetailsSourceRecorded = true,
                DetailsConversationId = report.ConversationId,
                GoalRepair = report.GoalRepair,
                CreatedUtc = now,
                LastSeenUtc = now,
            },
            current => current with { Occurrences = current.Occurrences + 1, LastSeenUtc = now },
            ct).ConfigureAwait(false);
        Reported?.Invoke(item, created);
        return item;
    }

    /// <summary>
    /// Files a defect that a person described (the desktop's /bug): its first line as the title, the whole text as
    /// the details; the same description again counts on the same item. Filed whether or not automatic reports are on.
    /// </summary>
    public async Task<SelfImprovementItem> SubmitBugAsync(string description, string? conversationId, CancellationToken ct = default)
    {
        var text = description?.Trim();
        if (string.IsNullOrEmpty(text)) throw new ArgumentException("Describe the problem.", nameof(description));
        var firstLine = text.Split('\n', 2)[0].Trim();
        var title = firstLine.Length > 80 ? firstLine[..79] + "…" : firstLine;
        var fingerprint = "user-bug:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant())))[..16];
        var now = DateTime.UtcNow;
        var (item, created) = await Backlog.UpsertByFingerprintAsync(
            fingerprint,
            () => new SelfImprovementItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Fingerprint = fingerprint,
                Kind = SelfImprovementKind.Defect,
                Stage = SelfImprovementStage.Queued,
                Title = title,
                Details = text,
                Source = "user-bug",
                ConversationId = conversationId,
                DetailsSourceRecorded = true,
                DetailsConversationId = conversationId,
                CreatedUtc = now,
                LastSeenUtc = now,
            },
            current => current with { Occurrences = current.Occurrences + 1, LastSeenUtc = now },
            ct).ConfigureAwait(false);
        Reported?.Invoke(item, created);
        return item;
    }

    /// <summary>Files an automatic report in the background; a failure is logged, not thrown.</summary>
    public void Report(SelfImprovementReport report) => _ = Task.Run(async () =>
    {
        try { await ReportAsync(report).ConfigureAwait(false); }
        catch (Exception ex) { logger?.LogWarning(ex, "Could not file the self-improvement report {Title}.", report.Title); }
    });
}
