// Stand-in for AppKit's NSApplication, its delegate and its dock tile and appearances. There is no
// window server here: NSApplication.Main runs a plain main-thread run loop (a queue of work, with a
// synchronization context that posts to it) until Terminate ends it, asking the delegate first as
// AppKit does. SIGINT and SIGTERM ask the app to terminate the same way.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;

namespace AppKit;

/// <summary>The application: its delegate, menus, main window and main run loop.</summary>
public sealed class NSApplication : NSObject
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static int _mainThreadId = -1;
    private static nint _lastAttentionRequest;
    private readonly HashSet<nint> _attentionRequests = [];
    private bool _terminating;

    private NSApplication()
    {
    }

    /// <summary>The one application object.</summary>
    public static NSApplication SharedApplication { get; } = new();

    /// <summary>The application delegate, told of launch and asked about termination.</summary>
    public NSApplicationDelegate? Delegate { get; set; }

    /// <summary>How the app appears in the Dock and menu bar.</summary>
    public NSApplicationActivationPolicy ActivationPolicy { get; set; } = NSApplicationActivationPolicy.Regular;

    /// <summary>The menu bar's menu.</summary>
    public NSMenu? MainMenu { get; set; }

    /// <summary>The menu that lists the open windows.</summary>
    public NSMenu? WindowsMenu { get; set; }

    /// <summary>The window most recently made key and ordered front.</summary>
    public NSWindow? MainWindow { get; internal set; }

    /// <summary>The app's appearance; null follows the system.</summary>
    public NSAppearance? Appearance { get; set; }

    /// <summary>The app's Dock tile.</summary>
    public NSDockTile DockTile { get; } = new();

    /// <summary>True once the app has been activated.</summary>
    public bool IsActive { get; private set; }

    /// <summary>True while the app is hidden.</summary>
    public bool IsHidden { get; private set; }

    internal static bool IsMainThread => Environment.CurrentManagedThreadId == _mainThreadId;

    /// <summary>Makes the calling thread the main thread; call it before any other AppKit member.</summary>
    public static void Init() => _mainThreadId = Environment.CurrentManagedThreadId;

    /// <summary>
    /// Tells the delegate that the app finished launching, then runs work posted to the main thread
    /// until the app terminates.
    /// </summary>
    public static void Main(string[] args)
    {
        var app = SharedApplication;
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new MainThreadSynchronizationContext());
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, app.OnQuitSignal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, app.OnQuitSignal);
        try
        {
            Post(() => app.Delegate?.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification")));
            foreach (var work in Queue.GetConsumingEnumerable())
                work();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>Asks the delegate whether to quit, and ends the run loop when it agrees.</summary>
    public void Terminate(NSObject? sender)
    {
        _terminating = true;
        switch (Delegate?.ApplicationShouldTerminate(this) ?? NSApplicationTerminateReply.Now)
        {
            case NSApplicationTerminateReply.Now:
                Queue.CompleteAdding();
                break;
            case NSApplicationTerminateReply.Cancel:
                _terminating = false;
                break;
            // Later: the delegate answers through ReplyToApplicationShouldTerminate.
        }
    }

    /// <summary>The delegate's late answer to <see cref="NSApplicationDelegate.ApplicationShouldTerminate"/>.</summary>
    public void ReplyToApplicationShouldTerminate(bool shouldTerminate)
    {
        if (shouldTerminate) Queue.CompleteAdding();
        else _terminating = false;
    }

    /// <summary>Activates the app.</summary>
    public void ActivateIgnoringOtherApps(bool flag)
    {
        IsActive = true;
        IsHidden = false;
    }

    /// <summary>Hides the app.</summary>
    public void Hide(NSObject? sender) => IsHidden = true;

    /// <summary>Shows the standard About panel; there is no screen to show it on here.</summary>
    public void OrderFrontStandardAboutPanel(NSObject? sender)
    {
    }

    /// <summary>
    /// Sends <paramref name="action"/> to <paramref name="target"/>: true when the target has a method exported
    /// under that selector, which is then run with <paramref name="sender"/>. There is no responder chain here,
    /// so an action without a target is handled by no one.
    /// </summary>
    public bool SendAction(Selector action, NSObject? target, NSObject? sender)
    {
        var method = target?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == action.Name);
        if (method is null) return false;
        method.Invoke(target, method.GetParameters().Length == 1 ? [sender] : []);
        return true;
    }

    /// <summary>Starts a request for the user's attention and returns its id.</summary>
    public nint RequestUserAttention(NSRequestUserAttentionType requestType)
    {
        var id = ++_lastAttentionRequest;
        _attentionRequests.Add(id);
        return id;
    }

    /// <summary>Ends the attention request <paramref name="request"/>.</summary>
    public void CancelUserAttentionRequest(nint request) => _attentionRequests.Remove(request);

    /// <summary>Queues work on the main run loop; work posted after the app ended is dropped.</summary>
    internal static void Post(Action action)
    {
        try { Queue.Add(action); }
        catch (InvalidOperationException) when (Queue.IsAddingCompleted) { }
    }

    private void OnQuitSignal(PosixSignalContext context)
    {
        // A second signal while the app is already quitting ends the process at once.
        if (_terminating) return;
        context.Cancel = true;
        Post(() => Terminate(null));
    }

    /// <summary>Resumes awaits that began on the main thread back on the main run loop.</summary>
    private sealed class MainThreadSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => NSApplication.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (IsMainThread)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            NSApplication.Post(() =>
            {
                try { d(state); }
                finally { done.Set(); }
            });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>Receives the application's launch and termination events.</summary>
public class NSApplicationDelegate : NSObject
{
    /// <summary>The app finished launching.</summary>
    public virtual void DidFinishLaunching(NSNotification notification)
    {
    }

    /// <summary>The app was reopened, e.g. from the Dock; true lets AppKit do its default.</summary>
    public virtual bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows) => true;

    /// <summary>Whether the app may quit now, later, or not at all.</summary>
    public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
        => NSApplicationTerminateReply.Now;

    /// <summary>Whether closing the last window quits the app.</summary>
    public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
}

/// <summary>The delegate's answer to a quit request.</summary>
public enum NSApplicationTerminateReply
{
    /// <summary>Do not quit.</summary>
    Cancel = 0,

    /// <summary>Quit now.</summary>
    Now = 1,

    /// <summary>Quit once the delegate replies.</summary>
    Later = 2,

    /// <summary>Quit once the delegate replies (same as <see cref="Later"/>).</summary>
    TerminateLater = Later,
}

/// <summary>How the app appears in the Dock and menu bar.</summary>
public enum NSApplicationActivationPolicy
{
    /// <summary>A Dock icon and a menu bar.</summary>
    Regular = 0,
}

/// <summary>How insistently the app asks for attention.</summary>
public enum NSRequestUserAttentionType
{
    /// <summary>Until the app is activated.</summary>
    CriticalRequest = 0,
}

/// <summary>The app's tile in the Dock.</summary>
public sealed class NSDockTile : NSObject
{
    /// <summary>The badge shown on the tile; null shows none.</summary>
    public string? BadgeLabel { get; set; }
}

/// <summary>A named appearance (light or dark).</summary>
public sealed class NSAppearance : NSObject
{
    private NSAppearance(string name) => Name = name;

    /// <summary>The light system appearance.</summary>
    public static string NameAqua => "NSAppearanceNameAqua";

    /// <summary>The dark system appearance.</summary>
    public static string NameDarkAqua => "NSAppearanceNameDarkAqua";

    /// <summary>The appearance's name.</summary>
    public string Name { get; }

    /// <summary>The appearance named <paramref name="name"/>.</summary>
    public static NSAppearance GetAppearance(string name) => new(name);
}
