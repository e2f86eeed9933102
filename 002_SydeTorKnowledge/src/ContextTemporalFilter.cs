/*
 * Narrows recalled context items and sources by account, by an as-of instant, and by a request's
 * date window. The boundary methods edit the caller's source list in place. The account boundary
 * also edits the item list, while the as-of boundary returns a new item list that holds trimmed
 * copies where needed. KnownAsOf and CapAsOf test or clamp a single timestamp against an optional
 * bound.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>
/// Source-temporal filtering for context recall: account and as-of
/// boundaries over items and their sources, plus filtering to a strict
/// relative-date window. Items with no source timestamp are not dropped
/// for their timestamp alone.
/// </summary>
public static class ContextTemporalFilter
{
    /// <summary>
    /// Drops any source outside the policy's account allow-list, along
    /// with every item that has no sources or cites any source outside it.
    /// </summary>
    public static void ApplySourceAccountBoundary(
        ContextPolicy policy,
        List<ContextItem> items,
        List<ContextSource> sources)
    {
        // A null allow-list disables the boundary. An empty one allows nothing, so every item and
        // every source is removed.
        if (policy.AllowedSourceAccountIds is null)
            return;

        // Sources without an AccountId never count as allowed.
        var allowedSourceIds = sources
            .Where(source => source.AccountId is { } account
                          && policy.AllowedSourceAccountIds.Contains(account))
            .Select(source => source.Id)
            .ToHashSet(StringComparer.Ordinal);

        // An item that cites both an allowed and a disallowed source is dropped whole, not
        // trimmed. An item that cites no source is dropped too.
        items.RemoveAll(item => item.SourceIds.Count == 0
            || item.SourceIds.Any(sourceId => !allowedSourceIds.Contains(sourceId)));
        sources.RemoveAll(source => !allowedSourceIds.Contains(source.Id));
    }

    /// <summary>
    /// Drops future sources before trimming the items themselves, so an
    /// item that was only attributable to a cut source disappears instead
    /// of being orphaned with a dangling citation.
    /// </summary>
    public static List<ContextItem> ApplyAsOfBoundary(
        DateTimeOffset asOf,
        IReadOnlyList<ContextItem> items,
        List<ContextSource> sources)
    {
        // Only an ObservedAt strictly after asOf makes a source future. Sources without one, or
        // with one equal to asOf, stay.
        var future = sources
            .Where(source => source.ObservedAt is { } observedAt && observedAt > asOf)
            .Select(source => source.Id)
            .ToHashSet(StringComparer.Ordinal);
        sources.RemoveAll(source => future.Contains(source.Id));

        var kept = new List<ContextItem>(items.Count);
        foreach (var item in items)
        {
            if (item.ObservedAt is { } observedAt && observedAt > asOf)
                continue;

            // IDs that match no listed source are not in the future set, so they never cause
            // trimming.
            if (item.SourceIds.Count == 0 || !item.SourceIds.Any(future.Contains))
            {
                kept.Add(item);
                continue;
            }

            // Example: an item citing [a, b] with b future is kept as a copy citing [a]. An item
            // citing only [b] keeps nothing and is dropped. The with expression leaves the
            // caller's item unchanged.
            var remaining = item.SourceIds.Where(id => !future.Contains(id)).ToArray();
            if (remaining.Length > 0)
                kept.Add(item with { SourceIds = remaining });
        }

        return kept;
    }

    /// <summary>
    /// Returns true when there is no bound, when firstSeenAt is the default value (treated as
    /// unknown), or when firstSeenAt is at or before asOf. SpecifyKind relabels the value as UTC
    /// without converting it, so a local-kind time is read as UTC.
    /// </summary>
    public static bool KnownAsOf(DateTime firstSeenAt, DateTimeOffset? asOf)
        => !asOf.HasValue
            || firstSeenAt == default
            || DateTime.SpecifyKind(firstSeenAt, DateTimeKind.Utc) <= asOf.Value.UtcDateTime;

    /// <summary>
    /// Null or default input gives null. An observed time after asOf yields asOf itself, keeping
    /// asOf's offset.
    /// </summary>
    public static DateTimeOffset? CapAsOf(DateTime? observedAt, DateTimeOffset? asOf)
    {
        if (observedAt is not { } timestamp || timestamp == default)
            return null;
        var observed = new DateTimeOffset(DateTime.SpecifyKind(timestamp, DateTimeKind.Utc));
        return asOf is { } bound && observed > bound ? bound : observed;
    }

    /// <summary>
    /// Items of these kinds pass the strict filter regardless of dates, matched case-insensitively.
    /// A caller-supplied set replaces this one rather than adding to it.
    /// </summary>
    public static IReadOnlySet<string> DefaultStrictWindowExemptKinds { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "user-memory",
            "significant-person",
            "contact",
            "vibe-record",
            "knowledge-graph-entity",
            "knowledge-graph-path",
            "note-evidence",
        };

    /// <summary>
    /// One passing test keeps an item. An item is dropped only if its kind is not exempt, none of
    /// its timestamps lands in the window, and its text names no date inside it.
    /// </summary>
    public static List<ContextItem> FilterItemsForStrictTemporalWindow(
        IEnumerable<ContextItem> items,
        TemporalRequestWindow window,
        IReadOnlySet<string>? exemptKinds = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(window);
        var exempt = exemptKinds ?? DefaultStrictWindowExemptKinds;

        return items
            .Where(item =>
                exempt.Contains(item.Kind)
                || IsInWindow(item.EffectiveAt, window)
                || IsInWindow(item.ObservedAt, window)
                || IsInWindow(item.ExpiresAt, window)
                || ContainsExplicitDateInWindow(item.Text, window))
            .ToList();
    }

    private static bool IsInWindow(DateTimeOffset? timestamp, TemporalRequestWindow window)
    {
        if (timestamp is null)
            return false;

        // Compares calendar days in the machine's local time zone, inclusive at both ends.
        var day = DateOnly.FromDateTime(timestamp.Value.LocalDateTime);
        return day >= window.Start && day <= window.End;
    }

    private static readonly Regex IsoDateInEvidencePattern = new(
        @"\b\d{4}-\d{2}-\d{2}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex NamedDateInEvidencePattern = new(
        @"\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:tember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?\s+\d{1,2}(?:st|nd|rd|th)?(?:,?\s+\d{4})?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex WeekdayInEvidencePattern = new(
        @"\b(?:monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static bool ContainsExplicitDateInWindow(string? text, TemporalRequestWindow window)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // ISO-shaped matches that are not real dates, such as a month of 13, fail TryParseExact
        // and are skipped.
        foreach (Match match in IsoDateInEvidencePattern.Matches(text))
        {
            if (DateOnly.TryParseExact(
                    match.Value,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var day)
                && day >= window.Start
                && day <= window.End)
            {
                return true;
            }
        }

        foreach (Match match in NamedDateInEvidencePattern.Matches(text))
        {
            if (DateOnly.TryParse(
                    match.Value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out var day)
                && day >= window.Start
                && day <= window.End)
            {
                return true;
            }

            // Without a four-digit year, only the parsed month and day are used, and they are
            // tried against each year the window touches. A window crossing a year end can
            // therefore match on either side.
            if (!Regex.IsMatch(match.Value, @"\b\d{4}\b", RegexOptions.CultureInvariant)
                && DateTime.TryParse(
                    match.Value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out var monthDay))
            {
                foreach (var year in Enumerable.Range(window.Start.Year, window.End.Year - window.Start.Year + 1))
                {
                    // Skips a year where that day does not exist, such as the 29th of February
                    // outside leap years, because the DateOnly constructor would throw.
                    if (monthDay.Day > DateTime.DaysInMonth(year, monthDay.Month))
                        continue;

                    var candidate = new DateOnly(year, monthDay.Month, monthDay.Day);
                    if (candidate >= window.Start && candidate <= window.End)
                        return true;
                }
            }
        }

        // A weekday name counts if the window contains that weekday at all. A window of seven or
        // more days contains every weekday, so any weekday mention passes.
        foreach (Match match in WeekdayInEvidencePattern.Matches(text))
        {
            if (!Enum.TryParse<DayOfWeek>(match.Value, ignoreCase: true, out var weekday))
                continue;

            if (WindowContainsWeekday(window, weekday))
                return true;
        }

        return false;
    }

    private static bool WindowContainsWeekday(TemporalRequestWindow window, DayOfWeek weekday)
    {
        var day = window.Start;
        // Checks at most seven days from Start, stopping at End. A window that ends before it
        // starts returns false. Example: a Monday-to-Wednesday window finds Tuesday but not
        // Friday.
        for (var i = 0; i < 7 && day <= window.End; i++, day = day.AddDays(1))
        {
            if (day.DayOfWeek == weekday)
                return true;
        }

        return false;
    }
}
