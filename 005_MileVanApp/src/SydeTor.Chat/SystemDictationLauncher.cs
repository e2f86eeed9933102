using AppKit;
using ObjCRuntime;

namespace SydeTor.Chat;

/// <summary>
/// macOS's own dictation: sends AppKit's <c>startDictation:</c> action to the focused view (the web view, whose
/// focused composer then receives the words), on the main thread.
/// </summary>
public sealed class SystemDictationLauncher : IDictationLauncher
{
    /// <summary>The system recognizer is part of macOS; whether it is switched on shows only when it starts.</summary>
    public bool IsAvailable => true;

    /// <summary>How to start macOS dictation by hand.</summary>
    public string ManualHint => "Press the Dictation key, or Fn twice, to dictate. Turn dictation on in System Settings › Keyboard if nothing happens.";

    /// <summary>True when a responder took the action, that is, dictation started.</summary>
    public Task<bool> StartAsync()
    {
        var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var app = NSApplication.SharedApplication;
        app.BeginInvokeOnMainThread(() =>
        {
            try { started.TrySetResult(app.SendAction(new Selector("startDictation:"), null, null)); }
            catch (Exception exception) { started.TrySetException(exception); }
        });
        return started.Task;
    }
}
