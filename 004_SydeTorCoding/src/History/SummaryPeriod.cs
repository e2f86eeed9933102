using System.Globalization;
using System.Text.RegularExpressions;

namespace SydeTor.Coding.History;

/// <summary>
/// A span of time named in words ("today", "past week", "last month", "past 10 days", "all time" or a date such as
/// 2026-10-01), read against the local clock and kept in UTC. <see cref="Label"/> is the wording shown back to the
/// person, e.g. "in the past 7 days".
/// </summary>
public sealed partial record SummaryPeriod(string Label, DateTime SinceUtc, DateTime UntilUtc)
{
    /// <summary>Reads <paramref name="text"/> against <paramref name="localNow"/>; false for wording it does not know.</summary>
    public static bool TryParse(string? text, DateTime localNow, out SummaryPeriod period)
    {
        period = null!;
        var words = Regex.Replace((text ?? "").Trim().ToLowerInvariant(), @"\s+", " ");
        var today = localNow.Date;
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var monthStart = new DateTime(today.Year, today.Month, 1);
        (DateTime From, DateTime To, string Label)? span = words switch
        {
            "today" => (today, localNow, "today"),
            "yesterday" => (today.AddDays(-1), today, "yesterday"),
            "this week" => (weekStart, localNow, "this week"),
            "past week" => (localNow.AddDays(-7), localNow, "in the past 7 days"),
            "last week" => (weekStart.AddDays(-7), weekStart, "last week"),
            "this month" => (monthStart, localNow, "this month"),
            "past month" => (localNow.AddDays(-30), localNow, "in the past 30 days"),
            "last month" => (monthStart.AddMonths(-1), monthStart, "last month"),
            "all time" => (DateTime.MinValue, localNow, "at any time"),
            _ => null,
        };
        if (span is null && Span().Match(words) is { Success: true } match
            && int.TryParse(match.Groups["n"].Value, out var count) && count is > 0 and <= 3660)
        {
            var unit = match.Groups["unit"].Value;
            var from = unit switch
            {
                "day" => localNow.AddDays(-count),
                "week" => localNow.AddDays(-7 * count),
                _ => localNow.AddMonths(-Math.Min(count, 120)),
            };
            span = (from, localNow, $"in the past {count} {unit}{(count == 1 ? "" : "s")}");
        }
        if (span is null && DateTime.TryParseExact(words, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            && day <= today)
            span = (day, day.AddDays(1), "on " + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (span is not { } found) return false;
        period = new SummaryPeriod(found.Label, ToUtc(found.From), ToUtc(found.To));
        return true;
    }

    /// <summary>The sessions of this period, of <paramref name="project"/> only when it is given.</summary>
    public HistoryScope ToScope(string? project) => new()
    {
        Roots = project is null ? null : [project],
        FromUtc = SinceUtc == DateTime.MinValue ? null : SinceUtc,
        ToUtc = UntilUtc,
    };

    /// <summary>Whether <paramref name="utc"/> falls in the period.</summary>
    public bool Contains(DateTime utc) => utc >= SinceUtc && utc < UntilUtc;

    private static DateTime ToUtc(DateTime local) =>
        local == DateTime.MinValue ? DateTime.MinValue : DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

    [GeneratedRegex(@"^(?:past|last) (?<n>\d+) (?<unit>day|week|month)s?$")]
    private static partial Regex Span();
}
