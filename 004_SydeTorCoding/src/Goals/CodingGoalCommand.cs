namespace SydeTor.Coding.Goals;

/// <summary>What a /goal command asks for.</summary>
public enum CodingGoalCommandKind
{
    /// <summary>The arguments name no command; <see cref="CodingGoalCommand.Error"/> says why.</summary>
    Invalid,

    /// <summary>Start a goal with <see cref="CodingGoalCommand.Objective"/>.</summary>
    Start,

    /// <summary>Show the conversation's goal.</summary>
    Status,

    /// <summary>Pause the running goal.</summary>
    Pause,

    /// <summary>Resume the saved goal.</summary>
    Resume,

    /// <summary>Cancel the goal (discontinue it).</summary>
    Clear,
}

/// <summary>
/// A parsed /goal command: <c>/goal &lt;objective&gt;</c> or <c>/goal start &lt;objective&gt;</c> starts a goal;
/// <c>status</c>, <c>pause</c>, <c>resume</c> and <c>cancel</c> (or <c>clear</c>) stand alone. An objective that
/// begins with one of those words is given after <c>start</c>.
/// </summary>
public sealed record CodingGoalCommand(CodingGoalCommandKind Kind, string? Objective = null, string? Error = null)
{
    private const string Name = "/goal";

    /// <summary>Whether <paramref name="text"/> is a /goal command (the word alone or followed by white space).</summary>
    public static bool IsInvocation(string? text)
    {
        var trimmed = text?.TrimStart() ?? "";
        return trimmed.StartsWith(Name, StringComparison.OrdinalIgnoreCase)
            && (trimmed.Length == Name.Length || char.IsWhiteSpace(trimmed[Name.Length]));
    }

    /// <summary>The command that the text after /goal gives.</summary>
    public static CodingGoalCommand Parse(string? arguments)
    {
        var text = arguments?.Trim() ?? "";
        if (text.Length == 0)
            return new(CodingGoalCommandKind.Invalid, Error: "Give the goal's objective.");
        var space = text.IndexOfAny([' ', '\t', '\r', '\n']);
        var word = (space < 0 ? text : text[..space]).ToLowerInvariant();
        var rest = space < 0 ? "" : text[space..].Trim();
        CodingGoalCommandKind? control = word switch
        {
            "status" => CodingGoalCommandKind.Status,
            "pause" => CodingGoalCommandKind.Pause,
            "resume" => CodingGoalCommandKind.Resume,
            "cancel" or "clear" => CodingGoalCommandKind.Clear,
            _ => null,
        };
        if (word == "start")
            return rest.Length == 0
                ? new(CodingGoalCommandKind.Invalid, Error: "Give the goal's objective after /goal start.")
                : new(CodingGoalCommandKind.Start, rest);
        if (control is { } kind)
            return rest.Length == 0
                ? new(kind)
                : new(CodingGoalCommandKind.Invalid, Error: $"/goal {word} takes nothing after it.");
        return new(CodingGoalCommandKind.Start, text);
    }
}
