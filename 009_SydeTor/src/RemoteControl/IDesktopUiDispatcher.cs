namespace SydeTor.RemoteControl;

/// <summary>The desktop host's UI thread: whether the caller is on it, and a way to queue work onto it.</summary>
public interface IDesktopUiDispatcher
{
    /// <summary>Whether the calling thread is the UI thread.</summary>
    bool CheckAccess { get; }

    /// <summary>Queues <paramref name="action"/> to run on the UI thread and returns at once.</summary>
    void Post(Action action);
}
