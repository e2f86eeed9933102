namespace SydeTor.RemoteControl;

/// <summary>
/// Reads of the native desktop, run on the desktop's UI thread while the lease that handed them out admits
/// them.
/// </summary>
public interface IDesktopAutomation : IDisposable
{
    /// <summary>Runs <paramref name="read"/> on the UI thread; throws with the reason when reads are refused now.</summary>
    Task<T> ReadAsync<T>(Func<T> read, CancellationToken ct = default);
}
