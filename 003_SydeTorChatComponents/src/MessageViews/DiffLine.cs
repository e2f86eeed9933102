using SydeTor.Chat.Components;

namespace SydeTor.Chat.MessageViews;

/// <summary>One classified line of a unified diff, as the diff view shows it.</summary>
/// <param name="Kind">Whether the line is context, an addition, a deletion, a hunk header or a header.</param>
/// <param name="Text">The visible text: the line without its +, - or space marker; hunk and header lines whole.</param>
public sealed record DiffLine(DiffLineKind Kind, string Text);
