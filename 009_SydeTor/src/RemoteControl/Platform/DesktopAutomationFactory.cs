namespace SydeTor.RemoteControl.Platform;

/// <summary>Creates the native desktop automation owners for the running platform.</summary>
public static class DesktopAutomationFactory
{
    /// <summary>The owner of desktop reads, run through <paramref name="dispatcher"/> on the UI thread.</summary>
    public static NativeDesktopReadOwner CreateReadOwner(IDesktopUiDispatcher? dispatcher) => new(dispatcher);
}
