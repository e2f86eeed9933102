namespace MileVan.App.Services;

/// <summary>
/// Keeps Blazor's embedded WebView on MileVan's own packaged origin only. Remote pages and
/// unexpected schemes must never receive MileVan's native WebView, files, secrets or process control.
/// </summary>
public static class NativeWebContentPolicy
{
    /// <summary>
    /// Its scheme, host and port are the only ones IsAppUrl accepts.
    /// </summary>
    public static Uri Origin { get; } = new("app://milevan/");

    /// <summary>
    /// Matches scheme, host and port exactly and rejects any user info, so a different port or a
    /// user@ prefix fails. In CanNavigateInView, &amp;&amp; binds tighter than ||, so blank and
    /// srcdoc pass only outside the main frame.
    /// </summary>
    public static bool IsAppUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Origin.Scheme
            && uri.Host == Origin.Host
            && uri.Port == Origin.Port
            && uri.UserInfo.Length == 0;

    /// <summary>
    /// Allows only the application origin and, in sub-frames, blank and srcdoc documents.
    /// </summary>
    public static bool CanNavigateInView(string? url, bool isMainFrame)
        => IsAppUrl(url) || !isMainFrame && url is "about:blank" or "about:srcdoc";
}
