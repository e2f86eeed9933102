// URL/route and formatting helpers.

namespace MileVan.App.Services;

public static class AppNavigation
{
  /// <summary>
  /// Escaping keeps slashes or '?' in the id inside one path segment; SessionIdFrom reverses it.
  /// </summary>
  public static string SessionUrl(string sessionId) => "/session/" + Uri.EscapeDataString(sessionId);

  public static string? SessionIdFrom(string relativeUrl)
  {
    // Query and fragment are dropped and slashes trimmed, so "/session/abc%2F1?x=1" yields
    // "abc/1"; a bare "session/" yields null, and the prefix match ignores case.
    var path = relativeUrl.Split('?', '#')[0].Trim('/');
    const string prefix = "session/";
    return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && path.Length > prefix.Length
        ? Uri.UnescapeDataString(path[prefix.Length..])
        : null;
  }

  public static string FolderName(string path)
  {
    // Trailing separators are trimmed so "/a/b/" gives "b"; a root such as "/" leaves no name, so
    // the original path is returned.
    var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    return string.IsNullOrEmpty(name) ? path : name;
  }

  public static string RelativeTime(DateTime utc)
  {
    var elapsed = DateTime.UtcNow - utc;
    // Negative elapsed time from a future timestamp also reads "just now".
    if (elapsed.TotalSeconds < 45) return "just now";
    // Math.Max turns 45–59 seconds into "1m ago" rather than "0m ago".
    if (elapsed.TotalMinutes < 60) return $"{(int)Math.Max(1, elapsed.TotalMinutes)}m ago";
    if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours}h ago";
    if (elapsed.TotalDays < 7) return $"{(int)elapsed.TotalDays}d ago";
    return utc.ToLocalTime().ToString("MMM d");
  }

  public static string ClockTime(DateTime utc) => utc.ToLocalTime().ToString("h:mm tt");

  public static string FullTime(DateTime utc) => utc.ToLocalTime().ToString("MMM d, yyyy h:mm tt");

  public static string DateAndTime(DateTime utc)
  {
    var local = utc.ToLocalTime();
    // The year is shown only when it differs from the current local year.
    return local.Year == DateTime.Now.Year
        ? local.ToString("MMM d · h:mm tt")
        : local.ToString("MMM d, yyyy · h:mm tt");
  }

  public static string DayLabel(DateTime localDate)
  {
    var today = DateTime.Now.Date;
    var day = localDate.Date;
    if (day == today) return "Today";
    if (day == today.AddDays(-1)) return "Yesterday";
    return day.Year == today.Year ? day.ToString("dddd, MMM d") : day.ToString("dddd, MMM d, yyyy");
  }

  public static string HistoryUrl(string? query = null, string? summary = null)
  {
    var entries = new List<string>();
    if (!string.IsNullOrWhiteSpace(query)) entries.Add("q=" + Uri.EscapeDataString(query.Trim()));
    if (!string.IsNullOrWhiteSpace(summary)) entries.Add("summary=" + Uri.EscapeDataString(summary.Trim()));
    // Blank values are omitted: query "foo" alone gives "/history?q=foo", and neither gives
    // "/history".
    return entries.Count > 0 ? "/history?" + string.Join("&", entries) : "/history";
  }
}
