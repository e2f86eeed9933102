/*
 * Hosts the Blazor UI in a native macOS window as the AppKit application delegate. On launch it
 * builds the service provider, creates the window and embeds a MacBlazorWebView as its content. It
 * then installs the menu bar and starts the view; a startup failure is logged, shown in a critical
 * alert and ends the app. Menu items either call a service and then navigate the web view, or send
 * standard responder selectors. Quitting is deferred: ApplicationShouldTerminate answers
 * TerminateLater, and ShutdownAsync disposes the download coordinator, the view and the services
 * before confirming to AppKit.
 */
using AppKit;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App;
using MileVan.App.Design;
using MileVan.App.Services;
using MileVan.Hosting;

namespace MileVan.App.Platforms.macOS;

[Register("AppDelegate")]
public sealed class AppDelegate : NSApplicationDelegate
{
    /// <summary>
    /// Set at launch and stays null if startup failed before it was assigned, which is why every
    /// menu callback checks it first.
    /// </summary>
    private ServiceProvider? _services;
    private NSWindow? _window;
    private MacBlazorWebView? _view;
    /// <summary>
    /// Set by the first terminate request, so a repeated quit does not schedule a second
    /// ShutdownAsync.
    /// </summary>
    private bool _shuttingDown;

    public override void DidFinishLaunching(NSNotification notification)
    {
        try
        {
            _services = DesktopHost.CreateNativeServices();

            // A Regular policy gives the app a Dock icon and a menu bar.
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;

            // ReleasedWhenClosed is false so the window object survives being closed and
            // ApplicationShouldHandleReopen can show it again; FrameAutosaveName lets AppKit
            // remember its frame.
            _window = new NSWindow(
                new CoreGraphics.CGRect(0, 0, LanverelCodeDesign.WindowWidth, LanverelCodeDesign.WindowHeight),
                NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable,
                NSBackingStore.Buffered,
                false)
            {
                Title = DesktopHost.MainWindowTitle,
                ContentMinSize = new CoreGraphics.CGSize(LanverelCodeDesign.WindowMinWidth, LanverelCodeDesign.WindowMinHeight),
                ReleasedWhenClosed = false,
                FrameAutosaveName = "LanverelCodeMainWindow",
                CollectionBehavior = NSWindowCollectionBehavior.FullScreenPrimary,
            };

            // The view is sized from the window's initial content bounds, and its web view then
            // replaces the window's content view.
            _view = new MacBlazorWebView(_services, _window.ContentView!.Bounds);
            _window.ContentView = _view.WebView;

            BuildMenu();

            _window.Center();
            _window.MakeKeyAndOrderFront(null);
            DesktopPlatform.BringToFront();

            // The Blazor view is started only after the window and menu exist and the window is on
            // screen.
            _view.Start();
            DesktopHost.LogToFile("Native AppKit host started (macOS / WKWebView).");
        }
        catch (Exception ex)
        {
            DesktopHost.LogToFile($"Native startup failed: {ex}");
            // The alert runs modally, so the app terminates only after the user dismisses it.
            using var alert = new NSAlert
            {
                MessageText = "Lanverel Code could not start",
                InformativeText = ex.Message,
                AlertStyle = NSAlertStyle.Critical,
            };
            alert.RunModal();
            NSApplication.SharedApplication.Terminate(null);
        }
    }

    private void BuildMenu()
    {
        var mainMenu = new NSMenu();

        // Application menu
        var appMenu = new NSMenu();
        appMenu.AddItem(new NSMenuItem("About Lanverel Code", (_, _) =>
            NSApplication.SharedApplication.OrderFrontStandardAboutPanel(null)));
        // Passes manual: true so the update check knows the user asked for it.
        appMenu.AddItem(new NSMenuItem("Check for Updates…", async (_, _) =>
        {
            if (_services is not null)
                await _services.GetRequiredService<MileVanUpdates>().CheckAsync(manual: true);
        }));
        appMenu.AddItem(NSMenuItem.SeparatorItem);
        // The "," key equivalent gives the usual Command-comma shortcut for settings.
        appMenu.AddItem(new NSMenuItem("Settings…", ",", (_, _) => _view?.Navigate("/settings")));
        appMenu.AddItem(NSMenuItem.SeparatorItem);
        appMenu.AddItem(new NSMenuItem("Hide Lanverel Code", "h",
            (_, _) => NSApplication.SharedApplication.Hide(null)));
        appMenu.AddItem(new NSMenuItem("Quit Lanverel Code", "q",
            (_, _) => DesktopPlatform.Quit()));
        mainMenu.AddItem(new NSMenuItem { Submenu = appMenu });

        // File menu — native shortcuts (⌘O open folder, ⌘N new chat).
        // Callbacks Navigate into the Blazor app rather than
        // re-implementing the pages in AppKit.
        var fileMenu = new NSMenu();
        fileMenu.AddItem(new NSMenuItem("New Project…",
            (_, _) => _view?.Navigate("/new-project")));
        fileMenu.AddItem(new NSMenuItem("New Chat", "n", async (_, _) =>
        {
            if (_services is null) return;
            try
            {
                // Creates the session first and navigates to its URL only if that succeeds; a
                // failure is logged and the page stays as it was.
                var info = await _services.GetRequiredService<AppState>().NewSessionAsync();
                _view?.Navigate(AppNavigation.SessionUrl(info.Id));
            }
            catch (Exception ex)
            {
                DesktopHost.LogToFile($"New chat failed: {ex}");
            }
        }));
        fileMenu.AddItem(new NSMenuItem("Open Folder…", "o", async (_, _) =>
        {
            if (_services is null) return;
            try
            {
                // Navigates home only when the picker reports that a folder was opened, so
                // cancelling leaves the current page alone.
                var opened = await _services.GetRequiredService<RepositoryOpener>().PickAndOpenAsync();
                if (opened) _view?.Navigate("/");
            }
            catch (Exception ex)
            {
                DesktopHost.LogToFile($"Open folder failed: {ex.Message}");
            }
        }));
        fileMenu.AddItem(new NSMenuItem("Close Project", async (_, _) =>
        {
            if (_services is null) return;
            try
            {
                await _services.GetRequiredService<AppState>().CloseProjectAsync();
                _view?.Navigate("/");
            }
            catch (Exception ex)
            {
                DesktopHost.LogToFile($"Close project failed: {ex}");
            }
        }));
        // performClose: goes through the responder chain to the key window; closing the last
        // window also quits the app, as set by ApplicationShouldTerminateAfterLastWindowClosed.
        fileMenu.AddItem(new NSMenuItem("Close Window",
            new ObjCRuntime.Selector("performClose:"), "w"));
        mainMenu.AddItem(new NSMenuItem("File") { Submenu = fileMenu });

        // Edit
        var editMenu = new NSMenu();
        // The uppercase "Z" makes Redo Command-Shift-Z. Each selector goes to the first responder,
        // so editing inside the web view handles these commands.
        foreach (var (title, selector, key) in new[]
        {
            ("Undo", "undo:", "z"), ("Redo", "redo:", "Z"),
            ("Cut", "cut:", "x"), ("Copy", "copy:", "c"),
            ("Paste", "paste:", "v"), ("Select All", "selectAll:", "a"),
        })
        {
            editMenu.AddItem(new NSMenuItem(title, new ObjCRuntime.Selector(selector), key));
        }
        mainMenu.AddItem(new NSMenuItem("Edit") { Submenu = editMenu });

        // Window
        var windowMenu = new NSMenu();
        windowMenu.AddItem(new NSMenuItem("Minimize", new ObjCRuntime.Selector("performMiniaturize:"), "m"));
        // An empty key equivalent leaves Zoom without a shortcut.
        windowMenu.AddItem(new NSMenuItem("Zoom", new ObjCRuntime.Selector("performZoom:"), ""));
        mainMenu.AddItem(new NSMenuItem("Window") { Submenu = windowMenu });

        NSApplication.SharedApplication.MainMenu = mainMenu;
        // Marking this as the Windows menu lets AppKit add the open windows to it.
        NSApplication.SharedApplication.WindowsMenu = windowMenu;
    }

    public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
    {
        // A Dock click brings the window back even after it was closed, because it was not
        // released.
        _window?.MakeKeyAndOrderFront(null);
        return true;
    }

    public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
    {
        // A quit arriving while shutdown is already running gets the same deferred answer and
        // starts nothing new.
        if (_shuttingDown)
        {
            return NSApplicationTerminateReply.TerminateLater;
        }

        _shuttingDown = true;

        // Defer the quit: tear everything down asynchronously, then
        // ShutdownAsync tells AppKit to finish terminating.
        sender.BeginInvokeOnMainThread(() => _ = ShutdownAsync(sender));

        // AppKit waits until ShutdownAsync replies through ReplyToApplicationShouldTerminate.
        return NSApplicationTerminateReply.TerminateLater;
    }

    public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => true;

    /// <summary>
    /// Close the quit-deferral loop: dispose the download coordinator,
    /// the web view and the services, then tell AppKit to terminate
    /// for real.
    /// </summary>
    private async Task ShutdownAsync(NSApplication app)
    {
        // The nested try/finally blocks mean the view and the provider are still disposed if an
        // earlier disposal throws; the exception then reaches the outer catch and is logged.
        try
        {
            if (_services is not null)
            {
                // The download coordinator is torn down first, before
                // the web view and the service provider.
                try
                {
                    await _services.GetRequiredService<OllamaDownloadCoordinator>().DisposeAsync();
                }
                finally
                {
                    try
                    {
                        if (_view is not null)
                            await _view.DisposeAsync();
                    }
                    finally
                    {
                        await _services.DisposeAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DesktopHost.LogToFile($"Native shutdown failed: {ex}");
        }
        finally
        {
            // The reply is sent from the finally block on the main thread, so AppKit is told to
            // finish terminating even when disposal failed.
            app.BeginInvokeOnMainThread(() =>
                app.ReplyToApplicationShouldTerminate(true));
        }
    }
}
