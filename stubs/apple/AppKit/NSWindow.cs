// Stand-in for AppKit's views and windows (NSView, NSWindow and their option enums). There is no
// screen here: a window keeps its frame, title and content view, and ordering it front makes it
// the application's main window.
using CoreGraphics;
using Foundation;

namespace AppKit;

/// <summary>A rectangle of the window's content.</summary>
public class NSView : NSObject
{
    /// <summary>Creates a view with <paramref name="frame"/>'s size.</summary>
    public NSView(CGRect frame) => Bounds = new CGRect(0, 0, frame.Width, frame.Height);

    /// <summary>The view's own rectangle.</summary>
    public CGRect Bounds { get; set; }

    /// <summary>How the view resizes with its superview.</summary>
    public NSViewResizingMask AutoresizingMask { get; set; }
}

/// <summary>A window.</summary>
public sealed class NSWindow : NSObject
{
    /// <summary>Creates a window whose content has <paramref name="contentRect"/>.</summary>
    public NSWindow(CGRect contentRect, NSWindowStyle style, NSBackingStore backing, bool defer)
    {
        Frame = contentRect;
        StyleMask = style;
        ContentView = new NSView(contentRect);
    }

    /// <summary>The window's rectangle.</summary>
    public CGRect Frame { get; private set; }

    /// <summary>The window's style.</summary>
    public NSWindowStyle StyleMask { get; }

    /// <summary>The title.</summary>
    public string Title { get; set; } = "";

    /// <summary>The smallest content size.</summary>
    public CGSize ContentMinSize { get; set; }

    /// <summary>Whether closing releases the window.</summary>
    public bool ReleasedWhenClosed { get; set; } = true;

    /// <summary>The name under which the frame is saved.</summary>
    public string FrameAutosaveName { get; set; } = "";

    /// <summary>How the window takes part in Spaces and full screen.</summary>
    public NSWindowCollectionBehavior CollectionBehavior { get; set; }

    /// <summary>The view that fills the window.</summary>
    public NSView? ContentView { get; set; }

    /// <summary>True once the window has been ordered front.</summary>
    public bool IsVisible { get; private set; }

    /// <summary>Centres the window on its screen; with no screen here, the frame stays as it is.</summary>
    public void Center()
    {
    }

    /// <summary>Shows the window and makes it the application's main window.</summary>
    public void MakeKeyAndOrderFront(NSObject? sender)
    {
        IsVisible = true;
        NSApplication.SharedApplication.MainWindow = this;
    }
}

/// <summary>A window's style.</summary>
[Flags]
public enum NSWindowStyle : ulong
{
    /// <summary>Has a title bar.</summary>
    Titled = 1 << 0,

    /// <summary>Has a close button.</summary>
    Closable = 1 << 1,

    /// <summary>Has a minimize button.</summary>
    Miniaturizable = 1 << 2,

    /// <summary>Can be resized.</summary>
    Resizable = 1 << 3,
}

/// <summary>How a window's drawing is buffered.</summary>
public enum NSBackingStore : ulong
{
    /// <summary>Drawn into a buffer.</summary>
    Buffered = 2,
}

/// <summary>How a window takes part in Spaces and full screen.</summary>
[Flags]
public enum NSWindowCollectionBehavior : ulong
{
    /// <summary>Can be the primary full-screen window.</summary>
    FullScreenPrimary = 1 << 7,
}

/// <summary>How a view resizes with its superview.</summary>
[Flags]
public enum NSViewResizingMask : ulong
{
    /// <summary>Width follows the superview.</summary>
    WidthSizable = 2,

    /// <summary>Height follows the superview.</summary>
    HeightSizable = 16,
}
