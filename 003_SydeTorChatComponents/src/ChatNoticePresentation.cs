namespace SydeTor.Chat.Components;

/// <summary>
/// How a chat notice reads: a one-line summary, with anything longer folded into details.
/// </summary>
/// <param name="Summary">The first non-blank line of the notice text.</param>
/// <param name="Details">The rest of the text followed by the given details, or null when there is none.</param>
public sealed record ChatNoticePresentation(string Summary, string? Details)
{
    /// <summary>The non-blank lines of the text after the summary.</summary>
    public IReadOnlyList<string> AdditionalLines { get; init; } = [];

    /// <summary>The whole notice, text and details, e.g. for copying.</summary>
    public string FullText { get; init; } = "";

    /// <summary>Splits notice text into its summary line and details.</summary>
    public static ChatNoticePresentation Create(string text, string? details)
    {
        var lines = (text ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var first = Array.FindIndex(lines, line => !string.IsNullOrWhiteSpace(line));
        var summary = first < 0 ? "" : lines[first].Trim();
        var rest = first < 0 ? "" : string.Join('\n', lines.Skip(first + 1)).Trim();
        var more = string.Join("\n\n", new[] { rest, details?.Trim() ?? "" }.Where(part => part.Length > 0));
        return new(summary, more.Length == 0 ? null : more)
        {
            AdditionalLines = rest.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray(),
            FullText = string.Join("\n\n", new[] { (text ?? "").Trim(), details?.Trim() ?? "" }.Where(part => part.Length > 0)),
        };
    }
}
