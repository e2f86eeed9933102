using AppKit;
using Foundation;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Design;
using MileVan.App.Services;

namespace MileVan.App.Platforms.macOS;

/// <summary>
/// Native AppKit entry point. The main window now hosts a native
/// <see cref="MacBlazorWebView"/> (WKWebView) instead of Mac Catalyst, so the
/// app gets a Mac titlebar plus a native menu bar. The WKWebView is created
/// eagerly (its constructor is main-thread UI work) and the Blazor event loop
/// is started on a background task, keeping UI and event queues independent.
/// </summary>
[Register("AppDelegate")]
public sealed class AppDelegate : NSApplicationDelegate
{
    /// <summary>
    /// Everything is built here rather than in the constructor; a failure anywhere shows a critical
    /// alert and terminates the app.
    /// </summary>
    private Microsoft.Extensions.DependencyInjection.ServiceProvider? _services;
    private NSWindow? _window;
    private MacBlazorWebView? _view;
    private bool _shuttingDown;

    public override void DidFinishLaunching(NSNotification notification)
    {
        try
        {
            _services = DesktopHost.CreateNativeServices();
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;

            _window = new NSWindow(
                new CoreGraphics.CGRect(0, 0, LanverelCodeDesign.WindowWidth, LanverelCodeDesign.WindowHeight),
                NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable,
                NSBackingStore.Buffered,
                false) {
                Title = "Lanverel Code",
                ContentMinSize = new CoreGraphics.CGSize(LanverelCodeDesign.WindowMinWidth, LanverelCodeDesign.WindowMinHeight),
                // With the default isReleasedWhenClosed = true, closing the
                // main window while `window` is still referenced (our ref +
                // Cocoa's deferred-close retain) triggers an over-release
                // crash (EXC_BAD_ACCESS in objc_msgSend / objc_release).
                // The dock icon is the way back, not the close button.
                ReleasedWhenClosed = false,
                FrameAutosaveName = "LanverelCodeMainWindow",
                CollectionBehavior = NSWindowCollectionBehavior.FullScreenPrimary,
            };

            // The web view is sized to the content bounds before it replaces the content view, so
            // it starts at the window's size.
            _view = new MacBlazorWebView(_services, _window.ContentView.Bounds);
            _window.ContentView = _view.WebView;

            // The menu is installed before the window is shown, so its shortcuts work from the
            // first frame.
            BuildMenu();
            _window.Center();
            _window.MakeKeyAndOrderFront(null);
            // LSUIElement apps do not reliably receive first-show key focus.
            // Without this, the composer is painted black/disabled and every
            // click asks AppKit for WKWebView focus, which it refuses.
            DesktopPlatform.BringToFront();

            // Starts Host.RunAsync on a background thread and navigates.
            _view.Start();
            DesktopHost.LogToFile("Native AppKit host started (macOS / WKWebView).");
        }
        catch (Exception e)
        {
            DesktopHost.LogToFile($"Native startup failed: {e}");
            using var alert = new NSAlert();
            alert.MessageText = "Lanverel Code could not start";
            alert.InformativeText = e.Message;
            alert.AlertStyle = NSAlertStyle.Critical;
            alert.RunModal();
            NSApplication.SharedApplication.Terminate(null);
        }
    }

    private void BuildMenu()
    {
        var mainMenu = new NSMenu();

        // ---- MileVan (app) menu ----
        var appMenu = new NSMenu();
        appMenu.AddItem(new NSMenuItem("About Lanverel Code", (_, _) =>
            NSApplication.SharedApplication.OrderFrontStandardAboutPanel(null)));
        // Goes through CheckAsync with manual defaulting to true, so the outcome is always
        // reported, unlike scheduled checks.
        appMenu.AddItem(new NSMenuItem("Check for Updates…", async (_, _) =>
        {
            if (_services is not null)
                await _services.GetRequiredService<MileVanUpdates>().CheckAsync();
        }));
        appMenu.AddItem(NSMenuItem.SeparatorItem);
        appMenu.AddItem(new NSMenuItem("Settings…", ",", (_, _) => _view?.Navigate("/settings")));
        appMenu.AddItem(NSMenuItem.SeparatorItem);
        appMenu.AddItem(new NSMenuItem("Hide Lanverel Code", "h", (_, _) => NSApplication.SharedApplication.Hide(null)));
        appMenu.AddItem(new NSMenuItem("Quit Lanverel Code", "q", (_, _) => DesktopPlatform.Quit()));
        mainMenu.AddItem(new NSMenuItem { Submenu = appMenu });

        // ---- File menu ----
        var fileMenu = new NSMenu();
        fileMenu.AddItem(new NSMenuItem("Open Folder…", "o", async (_, _) =>
        {
            try
            {
                if (_services is null)
                {
                    return;
                }

                var opener = _services.GetRequiredService<RepositoryOpener>();
                if (await opener.PickAndOpenAsync())
                {
                    _view?.Navigate("/");
                }
            }
            catch (Exception e)
            {
                DesktopHost.LogToFile("Open folder failed: " + e.Message);
            }
        }));
        // Closing only hides the window; ApplicationShouldHandleReopen brings the same window
        // back.
        fileMenu.AddItem(new NSMenuItem("Close Window", new ObjCRuntime.Selector("performClose:"), "w"));
        mainMenu.AddItem(new NSMenuItem("File") { Submenu = fileMenu });

        // ---- Edit menu (copy/paste guaranteed) ----
        var editMenu = new NSMenu();
        // Each item sends its selector to the first responder, so copy and paste reach the web
        // view's focused field.
        foreach (var (title, action, key) in new[] {
            ("Undo", "undo:", "z"), ("Redo", "redo:", "Z"),
            ("Cut", "cut:", "x"), ("Copy", "copy:", "c"),
            ("Paste", "paste:", "v"), ("Select All", "selectAll:", "a") })
        {
            editMenu.AddItem(new NSMenuItem(title, new ObjCRuntime.Selector(action), key));
        }
        mainMenu.AddItem(new NSMenuItem("Edit") { Submenu = editMenu });

        // ---- Window menu ----
        var windowMenu = new NSMenu();
        windowMenu.AddItem(new NSMenuItem("Minimize", new ObjCRuntime.Selector("performMiniaturize:"), "m"));
        windowMenu.AddItem(new NSMenuItem("Zoom", new ObjCRuntime.Selector("performZoom:"), ""));
        mainMenu.AddItem(new NSMenuItem("Window") { Submenu = windowMenu });

        NSApplication.SharedApplication.MainMenu = mainMenu;
        // Registering windowMenu lets AppKit add its own open-window entries to it.
        NSApplication.SharedApplication.WindowsMenu = windowMenu;
    }

    /// <summary>
    /// Returns true after showing the kept window, which ReleasedWhenClosed = false keeps alive
    /// after closing.
    /// </summary>
    public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
    {
        _window?.MakeKeyAndOrderFront(null);
        return true;
    }

    /// <summary>
    /// The first request defers termination and starts async disposal; a request arriving after
    /// that terminates at once instead of starting a second shutdown.
    /// </summary>
    public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
    {
        if (_shuttingDown) return NSApplicationTerminateReply.Now;
        _shuttingDown = true;
        _ = ShutdownAsync(sender);
        return NSApplicationTerminateReply.Later;
    }

    private async Task ShutdownAsync(NSApplication app)
    {
        try
        {
            if (_services is not null)
            {
                // The view is disposed before the services it was built from.
                if (_view is not null) await _view.DisposeAsync();
                await _services.DisposeAsync();
            }
        }
        catch (Exception e)
        {
            DesktopHost.LogToFile($"Native shutdown failed: {e}");
        }
        finally
        {
            // Sent in finally, so the app still quits when disposal throws.
            app.ReplyToApplicationShouldTerminate(true);
        }
    }
}
