/*
 * Hosts the Blazor interface inside a WebKit view on macOS by serving bundled files from wwwroot
 * through a custom "app" URL scheme and passing renderer messages between .NET and page script.
 * The constructor wires a script message handler, an injected bridge script, the scheme handler,
 * and navigation and dialog delegates onto one WKWebView, then builds the Blazor WebViewManager
 * over that view. Start must run after construction, and it adds the root component before the
 * first navigation. Page messages flow from MessageHandler into Manager.Receive, outgoing messages
 * go out through Manager.SendMessage, and every file request goes through SchemeHandler into
 * Manager.GetResponse.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.FileProviders;
using MileVan.App.Services;
using System.Text.Json;
using WebKit;
using ObjCRuntime;

namespace MileVan.App.Platforms.macOS;

public sealed class MacBlazorWebView : IAsyncDisposable
{
    /// <summary>
    /// Base address the WebViewManager treats as the app's origin; the scheme handler and message
    /// handler both check URLs against it through the shared content policy.
    /// </summary>
    internal static readonly Uri Origin = NativeWebContentPolicy.Origin;
    private readonly Manager _manager;
    private readonly PhysicalFileProvider _files;
    private readonly MessageHandler _messages;
    private readonly SchemeHandler _scheme;
    private readonly NavigationDelegate _navigation;
    private readonly DialogDelegate _dialogs;
    public WKWebView WebView { get; }

    public MacBlazorWebView(IServiceProvider services, CGRect bounds)
    {
        var configuration = new WKWebViewConfiguration();
        _messages = new MessageHandler(this);
        _scheme = new SchemeHandler(this);
        // The name "milevan" must match the messageHandlers name used by the injected script and
        // the name removed in DisposeAsync.
        configuration.UserContentController.AddScriptMessageHandler(_messages, "milevan");
        // Installs the page bridge only when the page is served from the app scheme on host
        // milevan. It wires window.external to the "milevan" message handler, reports script
        // errors back with a "__host_error:" prefix, starts Blazor by hand and reloads any page
        // restored from the back-forward cache.
        configuration.UserContentController.AddUserScript(new WKUserScript(new NSString(
            "(() => {\n    if (location.protocol !== 'app:' || location.hostname !== 'milevan') return;\n    const callbacks = [];\n    window.__milevanReceive = message => callbacks.forEach(callback => callback(message));\n    window.external = {\n        sendMessage: message => window.webkit.messageHandlers.milevan.postMessage(message),\n        receiveMessage: callback => callbacks.push(callback)\n    };\n    const report = error => window.webkit.messageHandlers.milevan.postMessage('__host_error:' + String(error));\n    window.addEventListener('error', event => report(event.message));\n    window.addEventListener('unhandledrejection', event => report(event.reason));\n    Blazor.start().catch(report);\n    window.addEventListener('pageshow', event => { if (event.persisted) location.reload(); });\n})();"
        ), WKUserScriptInjectionTime.AtDocumentEnd, true));
        // Requests for "app" URLs, including index.html and the Blazor scripts, are answered by
        // SchemeHandler rather than the network.
        configuration.SetUrlSchemeHandler(_scheme, "app");
        WebView = new WKWebView(bounds, configuration) { AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable };
        // All bundled content is read from the wwwroot folder inside the app bundle's resources.
        _files = new PhysicalFileProvider(Path.Combine(NSBundle.MainBundle.ResourcePath, "wwwroot"));
        _manager = new Manager(services, WebView, _files);
        _navigation = new NavigationDelegate();
        _dialogs = new DialogDelegate();
        WebView.NavigationDelegate = _navigation;
        WebView.UIDelegate = _dialogs;
    }

    public void Start()
    {
        // The root component is registered before the first navigation so it is ready to attach to
        // the "#app" element of the loaded page; the returned task is not awaited.
        _manager.AddRootComponentAsync(typeof(Components.Routes), "#app", Microsoft.AspNetCore.Components.ParameterView.Empty);
        Navigate("/");
    }

    public void Navigate(string path) => _manager.Navigate(path);
    internal static bool IsAppUrl(string? url) => NativeWebContentPolicy.IsAppUrl(url);

    /// <summary>
    /// Teardown order matters: loading stops and the message handler is removed first so no page
    /// message reaches a disposed manager, and delegates are detached before the view itself is
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        WebView.StopLoading();
        WebView.Configuration.UserContentController.RemoveScriptMessageHandler("milevan");
        await _manager.DisposeAsync();
        WebView.NavigationDelegate = null;
        WebView.UIDelegate = null;
        WebView.Dispose();
        _files.Dispose();
        _messages.Dispose();
        _scheme.Dispose();
        _navigation.Dispose();
        _dialogs.Dispose();
    }

    /// <summary>
    /// Blazor treats the main thread as its UI thread; work from other threads is handed to
    /// DesktopPlatform to run there.
    /// </summary>
    private sealed class MacDispatcher : Microsoft.AspNetCore.Components.Dispatcher
    {
        public override bool CheckAccess() => NSThread.IsMain;
        public override Task InvokeAsync(Action workItem) => DesktopPlatform.InvokeAsync(workItem);
        public override Task InvokeAsync(Func<Task> workItem) => DesktopPlatform.InvokeAsync(workItem);
        public override Task<T> InvokeAsync<T>(Func<T> workItem) => DesktopPlatform.InvokeAsync(workItem);
        public override Task<T> InvokeAsync<T>(Func<Task<T>> workItem) => DesktopPlatform.InvokeAsync(workItem);
    }

    private sealed class Manager(IServiceProvider services, WKWebView view, IFileProvider files)
        : WebViewManager(services, new MacDispatcher(), Origin, files, Accessors.Blazor, "index.html")
    {
        protected override void NavigateCore(Uri absoluteUri)
        {
            using var url = new NSUrl(absoluteUri.AbsoluteUri);
            using var request = new NSUrlRequest(url);
            view.LoadRequest(request);
        }

        protected override void SendMessage(string message)
        {
            // Unhandled exceptions reported by the renderer are also written to the log file
            // before the message is passed on.
            if (message.StartsWith("__bwv:[\"NotifyUnhandledException\"", StringComparison.Ordinal))
                DesktopHost.LogToFile("Native renderer failed: " + message);
            // Serializing the message as JSON turns it into a quoted, escaped JavaScript string
            // literal, which the page's __milevanReceive then hands to every registered callback.
            view.EvaluateJavaScript("window.__milevanReceive(" + JsonSerializer.Serialize(message) + ")",
                (_, error) => { if (error != null) DesktopHost.LogToFile("WebKit renderer message failed: " + error.LocalizedDescription); });
        }

        public void Receive(string message)
        {
            // Errors reported by the bridge script carry the 13-character "__host_error:" prefix,
            // so message[13..] keeps only the error text; these never reach Blazor.
            if (message.StartsWith("__host_error:", StringComparison.Ordinal))
                DesktopHost.LogToFile("WebKit startup error: " + message[13..]);
            else MessageReceived(Origin, message);
        }

        public bool GetResponse(string url, out int status, out Stream content, out IDictionary<string, string> headers)
        {
            var uri = new Uri(url);
            // Paths without a file extension, such as "/counter", allow fallback to the host page
            // so client-side routes load index.html, while a path like "/app.css" must match a
            // real file.
            var fallback = !Path.HasExtension(uri.AbsolutePath);
            return TryGetResponseContent(url, fallback, out status, out _, out content!, out headers!);
        }
    }

    private sealed class MessageHandler(MacBlazorWebView owner) : NSObject, IWKScriptMessageHandler
    {
        public void DidReceiveScriptMessage(WKUserContentController controller, WKScriptMessage message)
        {
            var url = message.FrameInfo.Request.Url?.AbsoluteString;
            // Messages are ignored unless they come from the main frame of a page served on the
            // app scheme, and a body that is not a string is dropped.
            if (!message.FrameInfo.MainFrame || !IsAppUrl(url)) return;
            if (message.Body is NSString body) owner._manager.Receive(body.ToString());
        }
    }

    private sealed class SchemeHandler(MacBlazorWebView owner) : NSObject, IWKUrlSchemeHandler
    {
        [Export("webView:startURLSchemeTask:")]
        public void StartUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask task)
        {
            try
            {
                var url = task.Request.Url?.AbsoluteString;
                // Defaults give a 404 with an empty body and no headers for any URL that is not an
                // app URL.
                var status = 404;
                var content = Stream.Null;
                var headers = (IDictionary<string, string>)new Dictionary<string, string>();
                if (IsAppUrl(url)) owner._manager.GetResponse(url!, out status, out content, out headers);
                using (content)
                using (var buffer = new MemoryStream())
                using (var responseHeaders = new NSMutableDictionary<NSString, NSString>())
                {
                    // The whole resource is buffered in memory and sent as one block of data.
                    content.CopyTo(buffer);
                    foreach (var header in headers) responseHeaders[new NSString(header.Key)] = new NSString(header.Value);
                    // Set after the copied headers, so it replaces any Cache-Control value the
                    // manager supplied and keeps WebKit from caching bundled files.
                    responseHeaders[new NSString("Cache-Control")] = new NSString("no-store");
                    using var response = new NSHttpUrlResponse(task.Request.Url, status, "HTTP/1.1", responseHeaders);
                    task.DidReceiveResponse(response);
                    using var data = NSData.FromArray(buffer.ToArray());
                    task.DidReceiveData(data);
                    task.DidFinish();
                }
            }
            catch (Exception exception)
            {
                DesktopHost.LogToFile("Bundled web resource failed: " + exception.Message);
                task.DidFailWithError(new NSError(new NSString("LanverelCodeWebView"), 1));
            }
        }

        [Export("webView:stopURLSchemeTask:")]
        public void StopUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask task) { }
    }

    private sealed class NavigationDelegate : WKNavigationDelegate
    {
        public override void DecidePolicy(WKWebView webView, WKNavigationAction action, Action<WKNavigationActionPolicy> decide)
        {
            var url = action.Request.Url?.AbsoluteString;
            // A missing target frame, as with a request for a new window, or a URL the content
            // policy rejects is cancelled in the view.
            if (action.TargetFrame is { } target && NativeWebContentPolicy.CanNavigateInView(url, target.MainFrame))
                decide(WKNavigationActionPolicy.Allow);
            else
            {
                decide(WKNavigationActionPolicy.Cancel);
                // Cancelled URLs that parse as absolute are handed to the system to open outside
                // the app; the task is not awaited.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) _ = DesktopPlatform.OpenUriAsync(uri);
            }
        }

        public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
            => DesktopHost.LogToFile("WebKit navigation failed: " + error.LocalizedDescription);

        /// <summary>
        /// When the web content process exits, the page is reloaded so the interface comes back
        /// instead of staying blank.
        /// </summary>
        public override void ContentProcessDidTerminate(WKWebView webView)
        {
            DesktopHost.LogToFile("WebKit content process exited; reloading the interface.");
            webView.Reload();
        }
    }

    private sealed class DialogDelegate : WKUIDelegate
    {
        /// <summary>
        /// Script alert calls are shown as a modal native alert, and WebKit is told the alert is
        /// done only after the user closes it.
        /// </summary>
        public override void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action completed)
        {
            using var panel = new NSAlert { MessageText = "Lanverel Code", InformativeText = message };
            panel.AddButton("OK");
            panel.RunModal();
            completed();
        }

        public override void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> completed)
        {
            using var panel = new NSAlert { MessageText = "Lanverel Code", InformativeText = message };
            panel.AddButton("OK");
            panel.AddButton("Cancel");
            // AppKit returns 1000 for the first button added, here OK, so only OK reports true to
            // the page.
            completed(panel.RunModal() == 1000);
        }

        public override void RunOpenPanel(WKWebView webView, WKOpenPanelParameters parameters, WKFrameInfo frame, Action<NSUrl[]?> completed)
        {
            // File pickers always allow files, allow folders and multiple choices only when the
            // page's request asks for them, and report null to WebKit when the user cancels.
            using var panel = NSOpenPanel.OpenPanel;
            panel.AllowsMultipleSelection = parameters.AllowsMultipleSelection;
            panel.CanChooseFiles = true;
            panel.CanChooseDirectories = parameters.AllowsDirectories;
            completed(panel.RunModal() == 1 ? panel.Urls : null);
        }
    }
}
