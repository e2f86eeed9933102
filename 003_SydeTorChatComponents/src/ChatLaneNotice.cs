/*
 * Builds short notices describing lane selection, hand-offs, skips and exhaustion, each tagged by
 * a Kind string: lane, handoff, info or exhausted.
 */
namespace SydeTor.Chat.Components;

public sealed record ChatLaneNotice(string Kind, string Text, string? Details = null);

public static class ChatLaneNotices
{
    public static ChatLaneNotice Selected(string lane, string route, int attempt = 1)
    {
        // The route appears in parentheses only when non-blank and different from the lane, e.g.
        // lane "a", route "b" gives "a (b)"; route "a" gives "a".
        var suffix = string.IsNullOrWhiteSpace(route) || string.Equals(route, lane, System.StringComparison.Ordinal)
            ? lane
            : $"{lane} ({route})";
        // Attempt 1 or lower shows the bare text; later attempts are prefixed with "Continuing
        // on".
        return new("lane", attempt <= 1 ? suffix : $"Continuing on {suffix}");
    }

    /// <summary>
    /// A blank reason becomes a null Details value rather than an empty string.
    /// </summary>
    public static ChatLaneNotice HandOff(string from, string to, string? reason) =>
        new("handoff", $"Switching from {from} to {to}.", string.IsNullOrWhiteSpace(reason) ? null : reason);

    public static ChatLaneNotice Skipped(string lane, string reason) =>
        new("info", string.IsNullOrWhiteSpace(reason)
            ? $"Skipping {lane}."
            : $"Skipping {lane}: {reason}");

    public static ChatLaneNotice Exhausted(string reason) => new("exhausted", reason);
}
