namespace SydeTor.Coding.History;

/// <summary>The recency groups history results are listed under, newest first.</summary>
public static class HistoryRecency
{
    /// <summary>The group labels, newest first; <see cref="Bucket"/> returns one of them.</summary>
    public static IReadOnlyList<string> Order { get; } = ["Today", "Yesterday", "Previous 7 days", "Previous 30 days", "Older"];

    /// <summary>
    /// The group of an activity at <paramref name="local"/> seen at <paramref name="now"/>, both local times, by
    /// calendar day: today, yesterday, within the past 7 or 30 days, or older. A time after now counts as today.
    /// </summary>
    public static string Bucket(DateTime local, DateTime now)
    {
        var days = (now.Date - local.Date).Days;
        return days switch
        {
            <= 0 => Order[0],
            1 => Order[1],
            < 7 => Order[2],
            < 30 => Order[3],
            _ => Order[4],
        };
    }
}
