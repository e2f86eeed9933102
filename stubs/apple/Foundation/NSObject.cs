// Stand-in for Foundation's object root (NSObject), its threads and notifications, and the
// [Register]/[Export] attributes that bind managed classes to Objective-C. Nothing is bound here:
// the attributes only carry their names, and work for the main thread goes to the stand-in
// NSApplication's run loop.
using AppKit;

namespace Foundation;

/// <summary>The root of the stand-in Objective-C objects: disposable, and able to post to the main thread.</summary>
public class NSObject : IDisposable
{
    /// <summary>Queues <paramref name="action"/> on the main run loop and returns at once.</summary>
    public void BeginInvokeOnMainThread(Action action) => NSApplication.Post(action);

    /// <summary>Releases the object.</summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Releases what a subclass holds; the root holds nothing.</summary>
    protected virtual void Dispose(bool disposing)
    {
    }
}

/// <summary>Names the Objective-C class that a managed class stands for.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute(string name) : Attribute
{
    /// <summary>The Objective-C class name.</summary>
    public string Name { get; } = name;
}

/// <summary>Names the Objective-C selector that a managed method answers.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class ExportAttribute(string selector) : Attribute
{
    /// <summary>The selector, e.g. "webView:startURLSchemeTask:".</summary>
    public string Selector { get; } = selector;
}

/// <summary>The thread that runs the application's main run loop.</summary>
public static class NSThread
{
    /// <summary>True on the thread that called <see cref="NSApplication.Init"/>.</summary>
    public static bool IsMain => NSApplication.IsMainThread;
}

/// <summary>A named notification, as handed to the application delegate.</summary>
public sealed class NSNotification(string name) : NSObject
{
    /// <summary>The notification's name.</summary>
    public string Name { get; } = name;
}
