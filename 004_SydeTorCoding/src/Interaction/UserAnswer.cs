namespace SydeTor.Coding.Interaction;

/// <summary>
/// The reply to a <see cref="UserQuestionRequest"/>: whether it was answered, the user's text and
/// chosen option labels, and for an unanswered question the note that tells the model what to do.
/// </summary>
public sealed record UserAnswer(bool Answered, string? Text, IReadOnlyList<string> Selected, string? Note)
{
    /// <summary>Nobody is there to answer: the model decides on its own.</summary>
    public static UserAnswer NoOne { get; } = new(false, null, [],
        "No one is available to answer. Decide yourself, state your assumption, and continue.");

    /// <summary>The user dismissed the question without answering.</summary>
    public static UserAnswer Declined { get; } = new(false, null, [],
        "The user declined to answer. Decide yourself, state your assumption, and continue.");

    /// <summary>
    /// The answer made of the user's <paramref name="text"/> and <paramref name="selected"/>
    /// labels; with neither it is <see cref="Declined"/>.
    /// </summary>
    public static UserAnswer From(string? text, IReadOnlyList<string>? selected)
    {
        var trimmed = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        var chosen = selected?.Where(label => !string.IsNullOrWhiteSpace(label)).ToArray() ?? [];
        return trimmed is null && chosen.Length == 0 ? Declined : new UserAnswer(true, trimmed, chosen, null);
    }
}
