namespace MileVan.Hosting;

/// <summary>Validation for local IDs that can become storage names or filesystem path suffixes.</summary>
public static class StorageIds
{
    public const int MaxLength = 128;

    /// <summary>Letters, digits, dot, dash, underscore only; no leading dot. Absolute paths,
    /// separators, control input, NUL, and traversal sequences never reach a path api through
    /// this guard.</summary>
    public static bool IsValid(string? id)
    {
        // The leading-dot rule rejects hidden names, "." and "..". A ".." anywhere is also
        // rejected, so "a..b" fails even though each character is allowed.
        if (string.IsNullOrEmpty(id) || id.Length > MaxLength
            || id[0] == '.' || id.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }
        foreach (var ch in id)
        {
            // Only ASCII letters and digits pass, so separators, colons, NUL, control and
            // non-ASCII characters all fail.
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '.' or '_')) return false;
        }
        return true;
    }

    /// <summary>Returns the id unchanged when valid; otherwise throws ArgumentException
    /// naming the offending parameter.</summary>
    public static string Validate(string? id, string paramName = "conversationId")
    {
        if (!IsValid(id)) throw new ArgumentException("Invalid conversation id.", paramName);
        // IsValid returned true, so id is not null.
        return id!;
    }
}
