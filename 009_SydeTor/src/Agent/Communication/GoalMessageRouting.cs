namespace SydeTor.Agent.Communication;

/// <summary>Where a message typed for a goal goes.</summary>
/// <param name="Contact">The goal it addresses with <c>@goal:handle</c>, or null when it names none.</param>
/// <param name="Text">The message without its address.</param>
/// <param name="Error">Why it cannot be delivered as typed, or null.</param>
/// <param name="MayBeFileReference">Whether its leading <c>@word</c> names no goal or lane, so it may be a file mention.</param>
public sealed record GoalMessageRoute(GoalContact? Contact, string Text, string? Error, bool MayBeFileReference);

/// <summary>
/// Reads the leading address of a goal message: <c>@goal:handle</c> (a goal's handle or id) picks the goal; a
/// leading <c>@lane</c> picks a provider, which a goal message cannot; any other <c>@word</c> is refused as an
/// address but may be a file mention.
/// </summary>
public static class GoalMessageRouting
{
    private const string GoalPrefix = "goal:";

    /// <summary>Resolves <paramref name="text"/> against the goals and lanes; <paramref name="hasFiles"/> lets an address go without text.</summary>
    public static GoalMessageRoute Resolve(string text, IReadOnlyList<GoalContact> contacts, IEnumerable<string> lanes, bool hasFiles)
    {
        var trimmed = text.Trim();
        if (trimmed.Length < 2 || trimmed[0] != '@')
            return new(null, trimmed, null, false);
        var end = trimmed.IndexOfAny([' ', '\t', '\r', '\n']);
        var label = end < 0 ? trimmed[1..] : trimmed[1..end];
        var rest = end < 0 ? "" : trimmed[end..].Trim();
        if (label.StartsWith(GoalPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var handle = label[GoalPrefix.Length..];
            var contact = contacts.FirstOrDefault(c => string.Equals(c.Handle, handle, StringComparison.OrdinalIgnoreCase))
                ?? (Guid.TryParse(handle, out var id) ? contacts.FirstOrDefault(c => c.GoalId == id) : null);
            if (contact is null)
                return new(null, trimmed, $"No goal has the handle '{handle}'. This message was not sent.", false);
            if (rest.Length == 0 && !hasFiles)
                return new(contact, rest, $"Write a message after @goal:{contact.Handle}.", false);
            return new(contact, rest, null, false);
        }
        if (lanes.Any(lane => string.Equals(lane, label, StringComparison.OrdinalIgnoreCase)))
            return new(null, trimmed, $"@{label} picks a provider, not a goal. Address a goal with @goal:handle.", false);
        return new(null, trimmed, $"No goal or provider is named '{label}'. Address a goal with @goal:handle.", true);
    }
}
