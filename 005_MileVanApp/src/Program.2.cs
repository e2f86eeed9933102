/*
 * Starts the macOS app: initializes AppKit, installs the delegate, then runs the event loop.
 */
using AppKit;
using MileVan.App.Platforms.macOS;

namespace MileVan.App;

/// <summary>The macOS entry point.</summary>
internal static class Program
{
    /// <summary>
    /// A static field keeps the delegate referenced while the app runs.
    /// </summary>
    private static AppDelegate? _delegate;

    private static int Main(string[] args)
    {
        NSApplication.Init();
        _delegate = new();
        NSApplication.SharedApplication.Delegate = _delegate;
        NSApplication.Main(args);
        return 0;
    }
}
