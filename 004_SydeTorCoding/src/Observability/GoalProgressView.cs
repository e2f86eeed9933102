using SydeTor.Agent.Continual;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;

namespace SydeTor.Coding.Observability;

/// <summary>Reads one screenful of a goal's recorded progress.</summary>
public interface ICodingGoalProgressReader
{
    /// <summary>The goal's progress at the given result and activity offsets; <c>null</c> when the goal is unknown.</summary>
    Task<GoalProgressData?> ReadAsync(Guid goalId, int resultOffset = 0, int activityOffset = 0, CancellationToken ct = default);
}

/// <summary>One screenful of a goal's recorded progress: its results by website, its activity and its repairs.</summary>
public sealed record GoalProgressData(
    Guid GoalId,
    string ConversationId,
    string Objective,
    string Status,
    int Attempt,
    IReadOnlyList<WebsiteGroup> Sites,
    int ResultsTotal,
    int ResultOffset,
    int ResultsLoaded,
    bool MoreResults,
    IReadOnlyList<WebsiteActivity> Activity,
    int ActivityTotal,
    int ActivityOffset,
    int ActivityLoaded,
    bool MoreActivity,
    IReadOnlyList<GoalReport> Reports,
    IReadOnlyList<RepairProgressView> Repairs,
    string LastFailure)
{
    /// <summary>What the owner must do next, when the goal waits on them.</summary>
    public string? AttentionSummary { get; init; }

    /// <summary>The model the goal was started on.</summary>
    public string? StartingModel { get; init; }

    /// <summary>The routes this host saw carrying the goal's conversation, oldest first.</summary>
    public IReadOnlyList<AgentModelRoute> ModelRoutes { get; set; } = [];
}

/// <summary>The recorded outcomes of one website.</summary>
public sealed record WebsiteGroup(string Site, IReadOnlyList<WebsiteOutcome> Outcomes);

/// <summary>One recorded result, as the progress page shows it.</summary>
public sealed record WebsiteOutcome(
    Guid Id,
    string Site,
    string Title,
    string State,
    DateTimeOffset AtUtc,
    string? Summary,
    string? Url,
    string? Contribution,
    string? Evidence);

/// <summary>A website link that one saved tool step referenced.</summary>
public sealed record WebsiteActivity(string Key, string Kind, string Url, string Site, int Attempt, DateTimeOffset AtUtc);

/// <summary>One milestone of a repair; <paramref name="State"/> is complete, current, attention or pending.</summary>
public sealed record RepairProgressStep(string Label, string State, string Detail);

/// <summary>A self-improvement repair's recorded milestones.</summary>
public sealed record RepairProgressView(
    string ItemId,
    string Title,
    IReadOnlyList<RepairProgressStep> Steps,
    string Note,
    Guid? GoalId,
    string? SessionId)
{
    /// <summary>The milestones of <paramref name="item"/>; with <paramref name="goal"/>, whether its goal resumed.</summary>
    public static RepairProgressView From(SelfImprovementItem item, ContinualObjectiveSnapshot? goal)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The last milestone reached (0 reported, 1 repairing, 2 verified, 3 installing, 4 installed) and
        // whether the one after it is underway.
        var (done, active) = item.Stage switch
        {
            SelfImprovementStage.InProgress => (0, true),
            SelfImprovementStage.Verified => (2, false),
            SelfImprovementStage.Merged or SelfImprovementStage.Verifying => (2, true),
            SelfImprovementStage.InstalledAwaitingResume => (4, false),
            _ => (item.Commit is null ? 0 : 2, false),
        };
        var stopped = item.Stage is SelfImprovementStage.NeedsHuman or SelfImprovementStage.Dismissed;
        string State(int step) => step <= done ? "complete"
            : step == done + 1 ? (stopped ? "attention" : active ? "current" : "pending")
            : "pending";
        var steps = new List<RepairProgressStep>
        {
            new("Reported", "complete", item.Occurrences == 1 ? "Reported once." : $"Reported {item.Occurrences} times."),
            new("Repairing", State(1), item.Attempts == 0 ? "No repair attempt yet." : $"{item.Attempts} repair attempts."),
            new("Verified", State(2), item.Commit is { } commit ? $"Checks passed; commit {commit[..Math.Min(10, commit.Length)]}." : "Checks have not passed yet."),
            new("Installing", State(3), item.ActivationFailure is { } failure ? $"Installation failed during {failure.FailurePhase}." : "The verified fix is merged and rebuilt."),
            new("Installed", State(4), "The rebuilt app runs the fix."),
        };
        if (item.GoalRepair is not null)
        {
            var resumed = goal is not null && done == 4 && goal.Status is ContinualObjectiveStatus.Running or ContinualObjectiveStatus.Queued
                or ContinualObjectiveStatus.Completed or ContinualObjectiveStatus.Verified;
            steps.Add(new("Goal resumed", resumed ? "complete" : done == 4 ? "current" : "pending",
                goal is null ? "The goal resumes once the fix is installed." : "Goal status: " + CodingGoalStatus.Label(goal.Status) + "."));
        }
        var note = item.Note ?? (stopped ? "This repair needs a person." : "No note recorded.");
        return new(item.Id, item.Title, steps, note, item.GoalRepair?.GoalId, item.SessionId);
    }
}

/// <summary>The text rules of the progress views.</summary>
public static class GoalProgressView
{
    /// <summary>
    /// <paramref name="text"/> without control characters (line breaks and tabs stay), trimmed, and cut to
    /// <paramref name="max"/> characters with an ellipsis; empty for null.
    /// </summary>
    public static string Text(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var clean = new string(text.Where(c => !char.IsControl(c) || c is '\n' or '\t').ToArray()).Trim();
        if (clean.Length <= max) return clean;
        var cut = Math.Max(0, max - 1);
        // A surrogate pair is never split.
        if (cut > 0 && char.IsHighSurrogate(clean[cut - 1])) cut--;
        return clean[..cut] + "…";
    }

    /// <summary>What the owner must do next for a goal in <paramref name="status"/>; <c>null</c> when nothing.</summary>
    public static string? Attention(ContinualObjectiveStatus status) => status switch
    {
        ContinualObjectiveStatus.NeedsHuman or ContinualObjectiveStatus.WaitingForUser or ContinualObjectiveStatus.Blocked =>
            "The goal is waiting for your answer or decision.",
        ContinualObjectiveStatus.BlockedExternal or ContinualObjectiveStatus.WaitingForDependency =>
            "The goal is blocked on something outside it; provide what it needs.",
        ContinualObjectiveStatus.NeedsInspection or ContinualObjectiveStatus.AwaitingOutcome =>
            "An earlier step's outcome is uncertain; check whether it happened before the goal continues.",
        ContinualObjectiveStatus.Failed or ContinualObjectiveStatus.Interrupted =>
            "The last attempt failed; open the work to retry or change the goal.",
        ContinualObjectiveStatus.BudgetExhausted => "The goal's budget ran out; raise it or resume the goal.",
        ContinualObjectiveStatus.PausedByUser or ContinualObjectiveStatus.Suspended => "The goal is paused; resume it to continue.",
        ContinualObjectiveStatus.InvariantViolation or ContinualObjectiveStatus.Compromised =>
            "The goal's saved state cannot be trusted; review it before it continues.",
        _ => null,
    };

    /// <summary>The goal's results grouped by website, in the order each website first appears.</summary>
    /// <param name="goalId">The goal; results and reports of other goals are left out.</param>
    /// <param name="results">The results, newest first.</param>
    /// <param name="reports">The latest daily reports, newest first.</param>
    public static IReadOnlyList<WebsiteGroup> Group(Guid goalId, IReadOnlyList<GoalResult> results, IReadOnlyList<GoalReport> reports)
    {
        var own = reports.Where(r => r.GoalId == goalId).ToArray();
        return results.Where(r => r.GoalId == goalId)
            .Select(r =>
            {
                var url = WebUrl(r.Url);
                var site = url is null ? "No website recorded" : Site(url);
                // A report associates a result when it names the result's id or its outside id.
                var report = own.FirstOrDefault(p => p.ResultIds.Any(id =>
                    string.Equals(id, r.Id.ToString(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(id, r.Id.ToString("N"), StringComparison.OrdinalIgnoreCase) ||
                    (r.ExternalId is not null && string.Equals(id, r.ExternalId, StringComparison.Ordinal))));
                var contribution = report is null ? null : Text(report.Achieved ?? report.Headline, 1000);
                return new WebsiteOutcome(r.Id, site, Text(r.Title, 200), r.State.ToString(), r.OccurredAtUtc == default ? r.RecordedUtc : r.OccurredAtUtc,
                    NullIfEmpty(Text(r.Summary, 1000)), url, NullIfEmpty(contribution), NullIfEmpty(Text(r.Evidence, 300)));
            })
            .GroupBy(o => o.Site, StringComparer.Ordinal)
            .Select(g => new WebsiteGroup(g.Key, g.ToArray()))
            .ToArray();
    }

    /// <summary>The public website links that the entries' results named, one per entry and link.</summary>
    public static IReadOnlyList<WebsiteActivity> Describe(IReadOnlyList<CodingGoalLedgerEntry> entries)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var activity = new List<WebsiteActivity>();
        foreach (var entry in entries)
            foreach (var link in entry.Links)
            {
                if (WebUrl(link.Url) is not { } url || !IsPublic(new Uri(url))) continue;
                var key = entry.Key + "|" + url;
                if (seen.Add(key)) activity.Add(new(key, entry.Kind.ToString(), url, Site(url), entry.Attempt, entry.AtUtc));
            }
        return activity;
    }

    private static string? WebUrl(string? text) =>
        Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.AbsoluteUri : null;

    private static string Site(string url)
    {
        var host = new Uri(url).Host;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    private static bool IsPublic(Uri uri)
    {
        if (uri.IsLoopback || uri.HostNameType == UriHostNameType.Basic) return false;
        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6 && System.Net.IPAddress.TryParse(uri.DnsSafeHost, out var ip))
        {
            var b = ip.MapToIPv4().GetAddressBytes();
            return !(ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || b[0] == 10 || (b[0] == 172 && b[1] is >= 16 and < 32) ||
                (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
        }
        return !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && uri.Host.Contains('.');
    }

    private static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;
}
