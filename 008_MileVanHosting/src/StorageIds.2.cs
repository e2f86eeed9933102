namespace MileVan.Hosting;

/// <summary>
/// Strict validation for file-store id segments (conversation ids, names). Profile
/// already uses a strict grammar; the session/conversation stores historically had
/// NO charset validation and rejected only <c>/</c> <c>\</c> NUL and rooted ids,
/// leaving <c>.</c> <c>..</c> and Windows-reserved <c>:</c> <c>?</c> <c>*</c> names
/// as a path-write layer. One grammar now guards every store.
/// </summary>
public static class StorageIds
{
    public const int MaxLength = 128;

    /// <summary>
    /// Letters, digits, and <c>- . _</c> (no leading <c>.</c>, no <c>..</c>, max
    /// <see cref="MaxLength"/>) — the same character set the session store already
    /// emitted, so this only adds a charset gate where none existed (back-compatible).
    /// </summary>
    public static bool IsValid(string? id)
    {
        // Rejects null, empty, over 128 characters, a leading dot and any "..", so "." and ".."
        // can never pass.
        if (string.IsNullOrEmpty(id) || id.Length > MaxLength || id[0] == '.' || id.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var c in id)
        {
            // Only ASCII letters and digits pass, so non-ASCII letters and characters like ':',
            // '?', '*', '/' and '\' are rejected.
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the id unchanged when valid, so callers can validate inline.
    /// </summary>
    public static string Validate(string? id, string paramName = "conversationId") =>
        IsValid(id) ? id! : throw new ArgumentException("Invalid conversation id.", paramName);
}
