namespace MileVan.App.Services;

// Owns the web-content boundary so native callbacks and chrome transitions test
// the same rule.
public static class NativeWebContentPolicy
{
    public static Uri Origin { get; } = new("app://milevan/");

    /// <summary>
    /// The scheme, host and port must all match the origin, and any user info makes the URL
    /// foreign.
    /// </summary>
    public static bool IsAppUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var parsed)
           && parsed.Scheme == Origin.Scheme
           && parsed.Host == Origin.Host
           && parsed.Port == Origin.Port
           && parsed.UserInfo.Length == 0;

    public static bool CanNavigateInView(string? url, bool isMainFrame)
        => IsAppUrl(url) || (!isMainFrame && url is "about:blank" or "about:srcdoc");
}
