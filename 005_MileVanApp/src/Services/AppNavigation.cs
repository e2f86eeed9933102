/*
 * These helpers build and parse in-app route strings and format UTC timestamps for display in
 * local time. SessionUrl and SessionIdFrom are inverses. The relative-time helpers measure against
 * the current UTC clock, so they expect UTC input.
 */
namespace MileVan.App.Services;

/// <summary>
/// Small helpers the desktop UI binds to.
/// </summary>
public static class AppNavigation
{
    /// <summary>
    /// The id is escaped so that "a/b" becomes "/session/a%2Fb", which SessionIdFrom reads back as
    /// "a/b".
    /// </summary>
    public static string SessionUrl(string sessionId)
        => "/session/" + Uri.EscapeDataString(sessionId);

    public static string RepositorySearchUrl(string? taskId = null)
        => taskId is null ? "/repository/search" : "/repository/search?task=" + Uri.EscapeDataString(taskId);

    public static string? SessionIdFrom(string relativeUrl)
    {
        // The query and fragment are dropped and the slashes trimmed, so "/session/abc?x=1"
        // becomes "session/abc".
        var path = relativeUrl.Split('?', '#')[0].Trim('/');
        // The prefix check ignores case. A bare "/session/" has nothing after the prefix and
        // returns null.
        if (!path.StartsWith("session/", StringComparison.OrdinalIgnoreCase) ||
            path.Length <= "session/".Length)
            return null;
        return Uri.UnescapeDataString(path["session/".Length..]);
    }

    public static string FolderName(string path)
    {
        // Trailing separators are trimmed so that "/repo/src/" yields "src". The root "/" trims to
        // empty, and the original path is returned instead.
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>
    /// Under 45 seconds shows "just now", and a future time does too, because its delta is
    /// negative. From 45 to 59 seconds, Math.Max gives "1m ago". Hours and days truncate, so 90
    /// minutes shows "1h ago".
    /// </summary>
    public static string RelativeTime(DateTime utc)
    {
        var delta = DateTime.UtcNow - utc;
        if (delta.TotalSeconds < 45) return "just now";
        if (delta.TotalMinutes < 60) return $"{(int)Math.Max(1, delta.TotalMinutes)}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d ago";
        return utc.ToLocalTime().ToString("MMM d");
    }

    /// <summary>
    /// The thresholds are the same as RelativeTime, with shorter labels.
    /// </summary>
    public static string CompactRelativeTime(DateTime utc)
    {
        var delta = DateTime.UtcNow - utc;
        if (delta.TotalSeconds < 45) return "now";
        if (delta.TotalMinutes < 60) return $"{(int)Math.Max(1, delta.TotalMinutes)}m";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d";
        return utc.ToLocalTime().ToString("MMM d");
    }

    public static string ClockTime(DateTime utc) => utc.ToLocalTime().ToString("h:mm tt");

    public static string FullTime(DateTime utc) => utc.ToLocalTime().ToString("MMM d, yyyy h:mm tt");

    /// <summary>
    /// A conversation's modified time, always with the day. Older than this calendar
    /// year leads with the year too.
    /// </summary>
    public static string DateAndTime(DateTime utc)
    {
        // The year is compared in local time against the local current year.
        var local = utc.ToLocalTime();
        return local.Year == DateTime.Now.Year
            ? local.ToString("MMM d · h:mm tt")
            : local.ToString("MMM d, yyyy · h:mm tt");
    }

    /// <summary>A date-group header for one calendar day: "Today", "Yesterday", then a real date.</summary>
    public static string DayLabel(DateTime localDate)
    {
        // Only calendar days are compared, so the time of day in localDate is ignored. The value
        // must already be local time.
        var today = DateTime.Now.Date;
        var day = localDate.Date;
        if (day == today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";
        return day.Year != today.Year
            ? day.ToString("dddd, MMM d, yyyy")
            : day.ToString("dddd, MMM d");
    }

    /// <summary>Builds a <c>/history</c> URL from search and summary filter terms.</summary>
    public static string HistoryUrl(string? query = null, string? summary = null)
    {
        // Blank terms are left out, and kept terms are trimmed and escaped. A query of " a b "
        // gives "/history?q=a%20b".
        var parameters = new List<string>();
        if (!string.IsNullOrWhiteSpace(query))
            parameters.Add("q=" + Uri.EscapeDataString(query.Trim()));
        if (!string.IsNullOrWhiteSpace(summary))
            parameters.Add("summary=" + Uri.EscapeDataString(summary.Trim()));
        return parameters.Count == 0 ? "/history" : "/history?" + string.Join("&", parameters);
    }
}
