namespace SydeTor.Chat.Components;

/// <summary>Short text for how long a tool call, turn or test took.</summary>
public static class ToolCallSummary
{
    /// <summary>
    /// "850ms" under a second, "4.2s" under a minute, "3m 05s" under an hour, else "1h 02m".
    /// </summary>
    public static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        if (elapsed.TotalSeconds < 1) return $"{(int)elapsed.TotalMilliseconds}ms";
        if (elapsed.TotalMinutes < 1) return $"{elapsed.TotalSeconds:0.0}s";
        if (elapsed.TotalHours < 1) return $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds:00}s";
        return $"{(int)elapsed.TotalHours}h {elapsed.Minutes:00}m";
    }
}
