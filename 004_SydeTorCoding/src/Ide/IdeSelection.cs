namespace SydeTor.Coding.Ide;

/// <summary>
/// Code an editor sent to the app: the file's full path, the 1-based lines selected and their text.
/// </summary>
public sealed record IdeSelection(string File, int StartLine, int EndLine, string Text, string? Language = null);

/// <summary>What the app answers a delivered selection: whether a session took it, a message, and which session.</summary>
public sealed record IdeDeliveryResult(bool Accepted, string Message, string? SessionId = null);
