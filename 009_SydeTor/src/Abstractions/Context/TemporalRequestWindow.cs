namespace SydeTor.Abstractions.Context;

/// <summary>
/// A relative-date phrase of a request ("last week") resolved to an inclusive local-date range.
/// </summary>
/// <param name="Phrase">The phrase as matched, lower case.</param>
/// <param name="Start">First day, inclusive.</param>
/// <param name="End">Last day, inclusive.</param>
/// <param name="IsoRange">"yyyy-MM-dd through yyyy-MM-dd".</param>
/// <param name="DisplayRange">The range for people, such as "Mar 3 through Mar 9, 2025".</param>
/// <param name="ShouldSearchNearbyPreviousMonth">Whether the previous month is a likely correction window.</param>
/// <param name="IsStrict">Whether the window is a hard filter for evidence.</param>
public sealed record TemporalRequestWindow(
    string Phrase,
    DateOnly Start,
    DateOnly End,
    string IsoRange,
    string DisplayRange,
    bool ShouldSearchNearbyPreviousMonth,
    bool IsStrict = false);

/// <summary>The local-calendar anchors relative dates are resolved against.</summary>
public sealed record TemporalGroundingInfo(
    DateTimeOffset Now,
    DateOnly Today,
    DateOnly LastWeekStart,
    DateOnly LastWeekEnd,
    DateOnly PreviousMonthStart,
    DateOnly PreviousMonthEnd,
    string TimeZoneDisplay)
{
    public string LastWeekIsoRange => IsoRange(LastWeekStart, LastWeekEnd);
    public string LastWeekDisplayRange => DisplayRange(LastWeekStart, LastWeekEnd);
    public string PreviousMonthIsoRange => IsoRange(PreviousMonthStart, PreviousMonthEnd);
    public string PreviousMonthDisplayRange => DisplayRange(PreviousMonthStart, PreviousMonthEnd);

    private static string IsoRange(DateOnly start, DateOnly end) => $"{start:yyyy-MM-dd} through {end:yyyy-MM-dd}";

    /// <summary>The start year is left out when both ends fall in one year.</summary>
    private static string DisplayRange(DateOnly start, DateOnly end) => start.Year == end.Year
        ? $"{start:MMM d} through {end:MMM d, yyyy}"
        : $"{start:MMM d, yyyy} through {end:MMM d, yyyy}";
}
