/*
 * Works out calendar windows for relative-date phrases in a user query and turns them into prompt
 * text. Build snapshots the current local date, last week (Monday to Sunday) and the previous
 * month. The private resolver tries an upcoming-days pattern first, then a fixed list of phrases,
 * and returns the first hit as a window with ISO and display ranges. The public prompt and hint
 * methods each call Build and the resolver. They then choose wording by whether the window is
 * strict, flagged for a previous-month search, or neither. Queries with no recognised phrase get
 * generic wording, are returned unchanged, or yield null, depending on the method.
 */
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>
/// Builds local-calendar temporal grounding for context recall, including the
/// exact date fields future workflows use when a user asks about a relative
/// time window.
/// </summary>
public static class ContextTemporalGrounding
{
    /// <summary>
    /// Passing now lets callers pin the clock; otherwise DateTimeOffset.Now is used. today comes
    /// from now's own clock reading, not a conversion to the machine zone, yet the time-zone text
    /// always describes the machine's local zone. Example: on a Wednesday, DaysSinceMonday gives 2.
    /// This week then starts two days back, and last week runs from nine days back to three days
    /// back.
    /// </summary>
    public static TemporalGroundingInfo Build(DateTimeOffset? now = null)
    {
        var currentLocal = now ?? DateTimeOffset.Now;
        var today = DateOnly.FromDateTime(currentLocal.DateTime);
        var thisWeekStart = today.AddDays(-DaysSinceMonday(today.DayOfWeek));
        var lastWeekStart = thisWeekStart.AddDays(-7);
        var lastWeekEnd = thisWeekStart.AddDays(-1);
        var thisMonthStart = new DateOnly(today.Year, today.Month, 1);
        var previousMonthStart = thisMonthStart.AddMonths(-1);
        // The day before this month's first day is always the previous month's last day, whatever
        // that month's length.
        var previousMonthEnd = thisMonthStart.AddDays(-1);
        var zone = TimeZoneInfo.Local;
        // Falls back to the display name alone when the zone has no usable ID.
        var timeZoneDisplay = string.IsNullOrWhiteSpace(zone.Id)
            ? zone.DisplayName
            : $"{zone.Id} ({zone.DisplayName})";

        return new TemporalGroundingInfo(
            currentLocal,
            today,
            lastWeekStart,
            lastWeekEnd,
            previousMonthStart,
            previousMonthEnd,
            timeZoneDisplay);
    }

    public static string BuildPromptBlock(DateTimeOffset? now = null)
        => BuildPromptBlock(null, now);

    public static string BuildPromptBlock(string? query, DateTimeOffset? now = null)
    {
        var info = Build(now);
        // query may be null here. The resolver then returns null, which selects the generic
        // relative-date line.
        var resolved = TryResolveRequestWindow(query, info);
        var requestLine = resolved is null
            ? "Relative-date rule: resolve relative dates from the current local date before answering."
            : $"Relative-date rule: \"{resolved.Phrase}\" means {resolved.IsoRange} ({resolved.DisplayRange}).";
        // Strictness is checked before the previous-month flag, so a window carrying both gets
        // only the strict rule.
        var retrievalLine = resolved?.IsStrict == true
            ? "Time-window rule: only use evidence dated within this exact window. Do not substitute older or undated evidence as an upcoming item."
            : resolved?.ShouldSearchNearbyPreviousMonth == true
                ? $"Nearby-date fallback: when the exact requested window has no source-backed match, also consider the previous month ({info.PreviousMonthIsoRange}, {info.PreviousMonthDisplayRange}) as a likely correction window before asking the user."
                : "Nearby-date fallback: do not change the requested window unless the exact window has no source-backed match and there is a single clearly stronger nearby candidate.";

        return $"""
<temporal-context>
Current local date: {info.Today:yyyy-MM-dd}
Current local time: {info.Now:yyyy-MM-dd HH:mm:ss zzz}
Time zone: {info.TimeZoneDisplay}
{requestLine}
{retrievalLine}
If the user asks about a relative date, resolve it to exact dates before answering. If no source-backed records exist in that exact window, say that directly, then answer with the single strongest source-backed nearby or likely intended item when the evidence supports it. Do not stop to ask whether to itemize a likely intended item unless there are multiple comparable candidates or the evidence is too thin.
</temporal-context>
""";
    }

    public static string? AppendRelativeDateHints(string query, DateTimeOffset? now = null)
    {
        // Without a recognised relative phrase, the query comes back exactly as given and
        // untrimmed. Once hints are added, the query is trimmed.
        if (string.IsNullOrWhiteSpace(query) || !HasRelativeDate(query))
            return query;

        var info = Build(now);
        var resolved = TryResolveRequestWindow(query, info);
        // This branch is reached when the query looks relative but cannot be resolved. For
        // example, "next 20 days" matches the upcoming-days pattern, but TryParseDayCount rejects
        // counts above 14.
        if (resolved is null)
        {
            return query.Trim() + Environment.NewLine + Environment.NewLine + $"""
Temporal resolution hint:
- Current local date is {info.Today:yyyy-MM-dd}.
- Resolve the relative date in the user request into exact dates before answering.
- For profile-search evidence, first determine whether source-backed records exist in that exact range.
- If none exist, preserve the fact that no exact-window records were found before using any nearby candidate.
""";
        }

        var retrievalHint = resolved.IsStrict
            ? """
- Treat the requested window as a hard filter for upcoming results.
- Do not present an older or undated message as upcoming merely because its wording describes a future action.
- If no source-backed records fall in the window, say that directly.
"""
            : resolved.ShouldSearchNearbyPreviousMonth
                ? $"""
- If the exact week has no match, also consider the previous month, {info.PreviousMonthIsoRange} ({info.PreviousMonthDisplayRange}), as a likely correction window.
- If none exist, also return enough evidence to answer with the nearest source-backed likely intended candidate, and preserve the fact that it is outside the requested range.
"""
                : """
- Keep the requested window as the primary filter. Do not substitute a different window unless there is no exact-window match and only one clearly stronger nearby candidate.
- If no exact-window records exist, preserve that fact in the answer.
""";

        return query.Trim() + Environment.NewLine + Environment.NewLine + $"""
Temporal resolution hint:
- Current local date is {info.Today:yyyy-MM-dd}.
- Interpret "{resolved.Phrase}" as {resolved.IsoRange} ({resolved.DisplayRange}).
{retrievalHint}
- For profile-search evidence, first determine whether travel/receipt records exist in that exact range.
""";
    }

    /// <summary>
    /// Returns null unless the query resolves to a window flagged for a previous-month search. The
    /// returned text restates the query with its date terms stripped, so the follow-up search is
    /// not pinned to the original window.
    /// </summary>
    public static string? BuildRelativeDateFallbackEvidenceQuery(string query, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(query) || !HasRelativeDate(query))
            return null;

        var info = Build(now);
        var resolved = TryResolveRequestWindow(query, info);
        if (resolved?.ShouldSearchNearbyPreviousMonth != true)
            return null;

        return $"""
Find the source-backed likely intended item for this user request, without treating the relative date as a hard filter:
{RemoveRelativeDateTerms(query)}

The exact requested relative-date window was {resolved.IsoRange} ({resolved.DisplayRange}). If that window has no matching records, search nearby time as a likely correction, especially the previous month {info.PreviousMonthIsoRange} ({info.PreviousMonthDisplayRange}), and return the closest/highest-confidence related evidence outside the window.

For trip expense requests, prioritize complete itemization evidence: receipts, expense packet, travel, flight, hotel/lodging, rideshare/taxi, parking, meals/client meal, conference/registration, business purpose, cost center, amounts, totals, dates, vendors, payment methods, and source ids.
""";
    }

    /// <summary>
    /// Gates on HasRelativeDate before resolving against a fresh Build(now). Null, blank or
    /// phrase-free queries give null.
    /// </summary>
    public static TemporalRequestWindow? TryResolveRequestWindow(string? query, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(query) || !HasRelativeDate(query))
            return null;

        return TryResolveRequestWindow(query, Build(now));
    }

    private static string RemoveRelativeDateTerms(string query)
    {
        // Strips the fixed relative phrases first, then named month-day references with an
        // optional day range and year, then ISO dates. Finally it collapses the leftover
        // whitespace.
        var cleaned = RelativeDatePattern.Replace(query, " ");
        cleaned = Regex.Replace(
            cleaned,
            @"\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:tember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?\s+\d{1,2}(?:\s*(?:-|–|—|to|through)\s*(?:(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:tember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?\s*)?\d{1,2})?(?:,?\s+\d{4})?\b",
            " ",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        cleaned = Regex.Replace(cleaned, @"\b\d{4}-\d{2}-\d{2}\b", " ", RegexOptions.CultureInvariant);
        cleaned = Regex.Replace(cleaned, @"\s+", " ", RegexOptions.CultureInvariant)
            .Trim();

        // If stripping leaves nothing, the trimmed original is returned so the follow-up query is
        // never empty.
        return string.IsNullOrWhiteSpace(cleaned) ? query.Trim() : cleaned;
    }

    private static bool HasRelativeDate(string value)
        => RelativeDatePattern.IsMatch(value) || UpcomingDaysPattern.IsMatch(value);

    private static TemporalRequestWindow? TryResolveRequestWindow(string query, TemporalGroundingInfo info)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        // The upcoming-days form is tried before any fixed phrase, so it wins over other phrases
        // in the same query. Example: "next 3 days" gives a window from today to today plus 2,
        // which is three days inclusive, marked strict and not previous-month.
        var upcomingDaysMatch = UpcomingDaysPattern.Match(query);
        if (upcomingDaysMatch.Success && TryParseDayCount(upcomingDaysMatch.Groups["count"].Value, out var dayCount))
        {
            var end = info.Today.AddDays(dayCount - 1);
            return CreateWindow(upcomingDaysMatch.Value.ToLowerInvariant(), info.Today, end, false, true);
        }

        var today = info.Today;
        var weekStart = today.AddDays(-DaysSinceMonday(today.DayOfWeek));
        var weekEnd = weekStart.AddDays(6);
        var monthStart = new DateOnly(today.Year, today.Month, 1);

        // Phrases are tested in this fixed order and the first hit wins. A query that mentions
        // both last week and this week resolves to last week. Matching is case-insensitive and on
        // word boundaries.
        if (ContainsRelativePhrase(query, "last week"))
        {
            // Last week and last month reuse the ranges and text already computed in Build instead
            // of going through CreateWindow.
            return new TemporalRequestWindow(
                "last week",
                info.LastWeekStart,
                info.LastWeekEnd,
                info.LastWeekIsoRange,
                info.LastWeekDisplayRange,
                true);
        }

        if (ContainsRelativePhrase(query, "this week"))
            return CreateWindow("this week", weekStart, weekEnd);

        // Next week is this Monday-to-Sunday week shifted forward by seven days.
        if (ContainsRelativePhrase(query, "next week"))
            return CreateWindow("next week", weekStart.AddDays(7), weekEnd.AddDays(7));

        if (ContainsRelativePhrase(query, "yesterday"))
            return CreateWindow("yesterday", today.AddDays(-1), today.AddDays(-1));

        if (ContainsRelativePhrase(query, "today"))
            return CreateWindow("today", today, today);

        if (ContainsRelativePhrase(query, "tomorrow"))
            return CreateWindow("tomorrow", today.AddDays(1), today.AddDays(1));

        if (ContainsRelativePhrase(query, "last month"))
        {
            return new TemporalRequestWindow(
                "last month",
                info.PreviousMonthStart,
                info.PreviousMonthEnd,
                info.PreviousMonthIsoRange,
                info.PreviousMonthDisplayRange,
                false);
        }

        // Adding one month to monthStart and stepping back a day gives the current month's last
        // day, such as the 30th in a 30-day month.
        if (ContainsRelativePhrase(query, "this month"))
            return CreateWindow("this month", monthStart, monthStart.AddMonths(1).AddDays(-1));

        if (ContainsRelativePhrase(query, "next month"))
        {
            var nextMonthStart = monthStart.AddMonths(1);
            return CreateWindow("next month", nextMonthStart, nextMonthStart.AddMonths(1).AddDays(-1));
        }

        return null;
    }

    /// <summary>
    /// The display text drops the start year when both ends share a year and repeats it when the
    /// range crosses a year end. Month abbreviations follow the current culture.
    /// </summary>
    private static TemporalRequestWindow CreateWindow(
        string phrase,
        DateOnly start,
        DateOnly end,
        bool isPreviousMonth = false,
        bool isStrict = false)
    {
        return new TemporalRequestWindow(
            phrase,
            start,
            end,
            $"{start:yyyy-MM-dd} through {end:yyyy-MM-dd}",
            start.Year == end.Year
                ? $"{start:MMM d} through {end:MMM d, yyyy}"
                : $"{start:MMM d, yyyy} through {end:MMM d, yyyy}",
            isPreviousMonth,
            isStrict);
    }

    /// <summary>
    /// Digits are accepted only from 1 to 14, and spelled-out numbers stop at fourteen, so both
    /// forms share that range. Anything else, including 0, returns false.
    /// </summary>
    private static bool TryParseDayCount(string value, out int dayCount)
    {
        if (int.TryParse(value, out dayCount))
            return dayCount is >= 1 and <= 14;

        dayCount = value.ToLowerInvariant() switch
        {
            "one" => 1,
            "two" => 2,
            "three" => 3,
            "four" => 4,
            "five" => 5,
            "six" => 6,
            "seven" => 7,
            "eight" => 8,
            "nine" => 9,
            "ten" => 10,
            "eleven" => 11,
            "twelve" => 12,
            "thirteen" => 13,
            "fourteen" => 14,
            _ => 0,
        };

        return dayCount > 0;
    }

    private static bool ContainsRelativePhrase(string query, string phrase)
        => Regex.IsMatch(
            query,
            $@"\b{Regex.Escape(phrase)}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps Monday to 0 through Saturday to 5, and Sunday to 6, so weeks run Monday to Sunday.
    /// </summary>
    private static int DaysSinceMonday(DayOfWeek dayOfWeek)
        => dayOfWeek == DayOfWeek.Sunday ? 6 : (int)dayOfWeek - 1;

    private static readonly Regex RelativeDatePattern = new(
        @"\b(last week|this week|next week|yesterday|today|tomorrow|last month|this month|next month)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts "next" or "coming", then a count of one or two digits or a word up to fourteen, then
    /// "day" or "days", as in "coming two days".
    /// </summary>
    private static readonly Regex UpcomingDaysPattern = new(
        @"\b(?:next|coming)\s+(?<count>\d{1,2}|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen)\s+days?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
