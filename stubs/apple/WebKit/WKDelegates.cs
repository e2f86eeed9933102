// Stand-in for WebKit's navigation and UI delegates and the values they are handed
// (WKNavigationAction, WKFrameInfo, WKNavigation, WKOpenPanelParameters). Without a delegate, a
// navigation is allowed and a page's alert, confirm or file picker ends as WebKit's own default
// ends it.
using Foundation;

namespace WebKit;

/// <summary>Decides whether navigations go ahead and hears how they end.</summary>
public class WKNavigationDelegate : NSObject
{
    /// <summary>Decides on <paramref name="navigationAction"/>; the default allows it.</summary>
    public virtual void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
        => decisionHandler(WKNavigationActionPolicy.Allow);

    /// <summary>A navigation failed before its page began to load.</summary>
    public virtual void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
    {
    }

    /// <summary>The page's content process ended.</summary>
    public virtual void ContentProcessDidTerminate(WKWebView webView)
    {
    }
}

/// <summary>Shows a page's alerts, confirms and file pickers.</summary>
public class WKUIDelegate : NSObject
{
    /// <summary>Shows an alert; the default dismisses it.</summary>
    public virtual void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action completionHandler)
        => completionHandler();

    /// <summary>Shows a confirm; the default answers no.</summary>
    public virtual void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> completionHandler)
        => completionHandler(false);

    /// <summary>Shows a file picker; the default chooses nothing.</summary>
    public virtual void RunOpenPanel(WKWebView webView, WKOpenPanelParameters parameters, WKFrameInfo frame, Action<NSUrl[]?> completionHandler)
        => completionHandler(null);
}

/// <summary>A navigation about to happen: its request and target frame.</summary>
public sealed class WKNavigationAction(NSUrlRequest request, WKFrameInfo? targetFrame) : NSObject
{
    /// <summary>The request to navigate to.</summary>
    public NSUrlRequest Request { get; } = request;

    /// <summary>The frame to load into; null for a new window.</summary>
    public WKFrameInfo? TargetFrame { get; } = targetFrame;
}

/// <summary>Whether a navigation goes ahead.</summary>
public enum WKNavigationActionPolicy
{
    /// <summary>Stop it.</summary>
    Cancel = 0,

    /// <summary>Let it go ahead.</summary>
    Allow = 1,
}

/// <summary>A frame of a page.</summary>
public sealed class WKFrameInfo(bool mainFrame, NSUrlRequest request) : NSObject
{
    /// <summary>True for the page's main frame.</summary>
    public bool MainFrame { get; } = mainFrame;

    /// <summary>The frame's current request.</summary>
    public NSUrlRequest Request { get; } = request;
}

/// <summary>One navigation, as LoadRequest returns it.</summary>
public sealed class WKNavigation : NSObject
{
}

/// <summary>What a page's file picker allows.</summary>
public sealed class WKOpenPanelParameters : NSObject
{
    /// <summary>Whether several files may be chosen.</summary>
    public bool AllowsMultipleSelection { get; init; }

    /// <summary>Whether folders may be chosen.</summary>
    public bool AllowsDirectories { get; init; }
}
