namespace SydeTor.Abstractions.Storage;

/// <summary>
/// Retries a file operation that fails only because another process briefly holds the file open
/// (a virus scanner, an indexer or another writer on Windows).
/// </summary>
public static class TransientFileLock
{
    private const int Attempts = 20;
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Runs <paramref name="action"/>, retrying it a bounded number of times while it fails with a sharing
    /// violation (and, when <paramref name="retryAccessDenied"/>, with access denied) and
    /// <paramref name="canRetry"/> still allows it. The last failure is rethrown.
    /// </summary>
    public static void Retry(Action action, bool retryAccessDenied = false, Func<bool>? canRetry = null)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex) when (attempt < Attempts
                && (ex is IOException io && IsSharingViolation(io) || retryAccessDenied && ex is UnauthorizedAccessException)
                && canRetry?.Invoke() != false)
            {
                Thread.Sleep(Pause);
            }
        }
    }

    /// <summary>Whether <paramref name="exception"/> reports a file held open by another process.</summary>
    public static bool IsSharingViolation(IOException exception) =>
        (exception.HResult & 0xFFFF) is 32 or 33; // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
}
