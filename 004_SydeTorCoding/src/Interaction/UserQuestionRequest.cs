namespace SydeTor.Coding.Interaction;

/// <summary>A clarifying question a model asks in one conversation, with its choices.</summary>
public sealed record UserQuestionRequest
{
    /// <summary>The conversation whose model asks.</summary>
    public string ConversationId { get; init; } = "";

    /// <summary>The question itself.</summary>
    public string Question { get; init; } = "";

    /// <summary>Why it is asked, shown under the question; optional.</summary>
    public string? Context { get; init; }

    /// <summary>The choices offered, in order; none for an open question.</summary>
    public IReadOnlyList<UserQuestionOption> Options { get; init; } = [];

    /// <summary>More than one option may be chosen.</summary>
    public bool AllowMultiple { get; init; }

    /// <summary>An answer in the user's own words is accepted.</summary>
    public bool AllowFreeText { get; init; } = true;
}

/// <summary>One choice of a <see cref="UserQuestionRequest"/>.</summary>
public sealed record UserQuestionOption(string Label, string? Description = null);
