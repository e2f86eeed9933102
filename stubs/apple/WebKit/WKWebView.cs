// Stand-in for WebKit's web view (WKWebView) and its configuration, user content controller and
// URL scheme tasks. It renders nothing and runs no scripts; what it does do is load, as WebKit
// would: LoadRequest asks the navigation delegate for a policy, then hands the URL to the scheme
// handler registered for its scheme, and for an HTML page then requests the page's scripts and
// stylesheets the same way. Each load is reported on standard output with its status.
using System.Text;
using System.Text.RegularExpressions;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit;

/// <summary>A web view: loads pages from URL scheme handlers.</summary>
public sealed partial class WKWebView : NSView
{
    private int _generation;
    private NSUrlRequest? _request;

    /// <summary>Creates a web view with <paramref name="frame"/>'s size and <paramref name="configuration"/>.</summary>
    public WKWebView(CGRect frame, WKWebViewConfiguration configuration) : base(frame) => Configuration = configuration;

    /// <summary>The configuration the view was created with.</summary>
    public WKWebViewConfiguration Configuration { get; }

    /// <summary>Decides on navigations and hears of their failures.</summary>
    public WKNavigationDelegate? NavigationDelegate { get; set; }

    /// <summary>Answers the page's alerts, confirms and file pickers.</summary>
    public WKUIDelegate? UIDelegate { get; set; }

    /// <summary>The URL of the page shown, once one has loaded.</summary>
    public NSUrl? Url { get; private set; }

    /// <summary>Starts loading <paramref name="request"/> on the main run loop.</summary>
    public WKNavigation LoadRequest(NSUrlRequest request)
    {
        var navigation = new WKNavigation();
        var generation = ++_generation;
        BeginInvokeOnMainThread(() =>
        {
            if (generation == _generation) Navigate(request, navigation);
        });
        return navigation;
    }

    /// <summary>Loads the current page again.</summary>
    public void Reload()
    {
        if (_request is { } request) LoadRequest(request);
    }

    /// <summary>Cancels loads that have not started yet.</summary>
    public void StopLoading() => _generation++;

    /// <summary>Runs <paramref name="javaScriptString"/> in the page; this view runs no scripts, so the handler gets an error.</summary>
    public void EvaluateJavaScript(string javaScriptString, WKJavascriptEvaluationResult? completionHandler)
        => completionHandler?.Invoke(null, new NSError(new NSString("WKErrorDomain"), 1, "This web view runs no scripts."));

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        StopLoading();
        NavigationDelegate = null;
        UIDelegate = null;
        base.Dispose(disposing);
    }

    private void Navigate(NSUrlRequest request, WKNavigation navigation)
    {
        var action = new WKNavigationAction(request, new WKFrameInfo(true, request));
        (NavigationDelegate ?? new WKNavigationDelegate()).DecidePolicy(this, action, policy =>
        {
            if (policy != WKNavigationActionPolicy.Allow) return;
            var task = Fetch(request);
            if (task.Error is { } error)
            {
                NavigationDelegate?.DidFailProvisionalNavigation(this, navigation, error);
                return;
            }
            _request = request;
            Url = request.Url;
            if (task.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) == true)
                LoadSubresources(request.Url!, Encoding.UTF8.GetString(task.Body.ToArray()));
        });
    }

    /// <summary>Requests the scripts and stylesheets that <paramref name="html"/> names, relative to its URL.</summary>
    private void LoadSubresources(NSUrl page, string html)
    {
        var baseUrl = page.Uri!;
        if (BaseHref().Match(html) is { Success: true } baseMatch) baseUrl = new Uri(baseUrl, baseMatch.Groups[1].Value);
        foreach (Match match in Subresource().Matches(html))
            if (Uri.TryCreate(baseUrl, match.Groups[1].Value, out var url)) Fetch(new NSUrlRequest(new NSUrl(url.AbsoluteUri)));
    }

    /// <summary>Hands <paramref name="request"/> to its scheme's handler and reports the outcome.</summary>
    private SchemeTask Fetch(NSUrlRequest request)
    {
        var task = new SchemeTask(request);
        var url = request.Url?.AbsoluteString;
        if (request.Url?.Scheme is { } scheme && Configuration.SchemeHandlers.TryGetValue(scheme, out var handler))
            handler.StartUrlSchemeTask(this, task);
        else
            task.DidFailWithError(new NSError(new NSString("NSURLErrorDomain"), -1002, "No handler is registered for this URL's scheme."));
        Console.WriteLine(task.Error is { } error
            ? $"WKWebView: {url} failed: {error.LocalizedDescription}"
            : $"WKWebView: {url} {task.StatusCode} {task.ContentType} ({task.Body.Length} bytes)");
        return task;
    }

    [GeneratedRegex("<base\\s[^>]*href=\"([^\"]*)\"", RegexOptions.IgnoreCase)]
    private static partial Regex BaseHref();

    [GeneratedRegex("<(?:script\\s[^>]*src|link\\s[^>]*href)=\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex Subresource();

    /// <summary>One load handed to a scheme handler: what it answered.</summary>
    private sealed class SchemeTask(NSUrlRequest request) : NSObject, IWKUrlSchemeTask
    {
        public NSUrlRequest Request { get; } = request;

        public nint StatusCode { get; private set; }

        public string? ContentType { get; private set; }

        public MemoryStream Body { get; } = new();

        public NSError? Error { get; private set; }

        public void DidReceiveResponse(NSUrlResponse response)
        {
            if (response is not NSHttpUrlResponse http) return;
            StatusCode = http.StatusCode;
            ContentType = http.AllHeaderFields[new NSString("Content-Type")]?.ToString();
        }

        public void DidReceiveData(NSData data) => Body.Write(data.ToArray());

        public void DidFinish()
        {
            if (StatusCode == 0) Error = new NSError(new NSString("WKErrorDomain"), 1, "The task finished without a response.");
        }

        public void DidFailWithError(NSError error) => Error = error;
    }
}

/// <summary>Handles a script's completion: its result, or the error it raised.</summary>
public delegate void WKJavascriptEvaluationResult(NSObject? result, NSError? error);

/// <summary>A web view's settings: its user content and its URL scheme handlers.</summary>
public sealed class WKWebViewConfiguration : NSObject
{
    internal readonly Dictionary<string, IWKUrlSchemeHandler> SchemeHandlers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The page's user scripts and script message handlers.</summary>
    public WKUserContentController UserContentController { get; } = new();

    /// <summary>Registers <paramref name="handler"/> to load the URLs of <paramref name="urlScheme"/>.</summary>
    public void SetUrlSchemeHandler(IWKUrlSchemeHandler handler, string urlScheme) => SchemeHandlers[urlScheme] = handler;
}

/// <summary>The scripts added to a page and the handlers of the page's messages.</summary>
public sealed class WKUserContentController : NSObject
{
    private readonly Dictionary<string, IWKScriptMessageHandler> _handlers = new(StringComparer.Ordinal);
    private readonly List<WKUserScript> _scripts = [];

    /// <summary>The scripts added to each page.</summary>
    public IReadOnlyList<WKUserScript> UserScripts => _scripts;

    /// <summary>Registers <paramref name="handler"/> for the page's messages to <paramref name="name"/>.</summary>
    public void AddScriptMessageHandler(IWKScriptMessageHandler handler, string name) => _handlers[name] = handler;

    /// <summary>Removes the handler of <paramref name="name"/>.</summary>
    public void RemoveScriptMessageHandler(string name) => _handlers.Remove(name);

    /// <summary>Adds <paramref name="userScript"/> to each page.</summary>
    public void AddUserScript(WKUserScript userScript) => _scripts.Add(userScript);
}

/// <summary>A script added to each page.</summary>
public sealed class WKUserScript(NSString source, WKUserScriptInjectionTime injectionTime, bool isForMainFrameOnly) : NSObject
{
    /// <summary>The script's source.</summary>
    public string Source { get; } = source.ToString();

    /// <summary>When the script runs.</summary>
    public WKUserScriptInjectionTime InjectionTime { get; } = injectionTime;

    /// <summary>Whether the script runs in the main frame only.</summary>
    public bool IsForMainFrameOnly { get; } = isForMainFrameOnly;
}

/// <summary>When a user script runs.</summary>
public enum WKUserScriptInjectionTime
{
    /// <summary>Before the document loads.</summary>
    AtDocumentStart = 0,

    /// <summary>Once the document has loaded.</summary>
    AtDocumentEnd = 1,
}

/// <summary>Loads the URLs of a custom scheme for a web view.</summary>
public interface IWKUrlSchemeHandler
{
    /// <summary>Starts loading <paramref name="urlSchemeTask"/>'s request.</summary>
    void StartUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask);

    /// <summary>Stops loading <paramref name="urlSchemeTask"/>'s request.</summary>
    void StopUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask);
}

/// <summary>One load of a custom-scheme URL: its request, and the answer handed back.</summary>
public interface IWKUrlSchemeTask
{
    /// <summary>The request to load.</summary>
    NSUrlRequest Request { get; }

    /// <summary>Hands back the response; first.</summary>
    void DidReceiveResponse(NSUrlResponse response);

    /// <summary>Hands back data; after the response.</summary>
    void DidReceiveData(NSData data);

    /// <summary>Ends the load; last.</summary>
    void DidFinish();

    /// <summary>Ends the load with an error.</summary>
    void DidFailWithError(NSError error);
}

/// <summary>Receives the messages a page posts to a named handler.</summary>
public interface IWKScriptMessageHandler
{
    /// <summary>The page posted <paramref name="message"/>.</summary>
    void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
}

/// <summary>A message a page posted.</summary>
public sealed class WKScriptMessage(string name, NSObject body, WKFrameInfo frameInfo) : NSObject
{
    /// <summary>The handler's name.</summary>
    public string Name { get; } = name;

    /// <summary>The message body.</summary>
    public NSObject Body { get; } = body;

    /// <summary>The frame that posted it.</summary>
    public WKFrameInfo FrameInfo { get; } = frameInfo;
}
