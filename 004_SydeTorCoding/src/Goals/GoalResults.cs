namespace SydeTor.Coding.Goals;

/// <summary>What kind of concrete result a goal produced.</summary>
public enum GoalResultKind
{
    /// <summary>A post or comment published.</summary>
    Post,
    /// <summary>Alias of <see cref="Post"/>.</summary>
    PublicPost = Post,
    /// <summary>A message sent.</summary>
    Message,
    /// <summary>An email sent.</summary>
    Email,
    /// <summary>A submission or pull request opened.</summary>
    Submission,
    /// <summary>A commit made.</summary>
    Commit,
    /// <summary>A release shipped.</summary>
    Release,
    /// <summary>A document delivered.</summary>
    Document,
    /// <summary>Alias of <see cref="Document"/>: something shared publicly.</summary>
    Public = Document,
    /// <summary>Anything else.</summary>
    Other,
}

/// <summary>Where a recorded result stands.</summary>
public enum GoalResultState
{
    /// <summary>It happened.</summary>
    Done,
    /// <summary>Alias of <see cref="Done"/>: no state beyond having happened.</summary>
    None = Done,
    /// <summary>Sent or submitted; awaiting acceptance.</summary>
    Pending,
    /// <summary>Its public form was read back.</summary>
    Verified,
    /// <summary>It did not go through.</summary>
    Failed,
    /// <summary>It was taken back.</summary>
    Withdrawn,
}

/// <summary>A result as the working goal reports it.</summary>
/// <param name="Kind">What kind of result.</param>
/// <param name="Title">A one-line title.</param>
public sealed record GoalResultDraft(GoalResultKind Kind, string Title)
{
    /// <summary>Its public address.</summary>
    public string? Url { get; init; }
    /// <summary>Who it reached.</summary>
    public string? Audience { get; init; }
    /// <summary>A one-line summary.</summary>
    public string? Summary { get; init; }
    /// <summary>Where it stands.</summary>
    public GoalResultState State { get; init; } = GoalResultState.Done;
    /// <summary>A stable outside id; a later record with the same id updates this one.</summary>
    public string? ExternalId { get; init; }
    /// <summary>When it happened, if earlier than now.</summary>
    public DateTimeOffset? OccurredAtUtc { get; init; }
    /// <summary>Supplementary fields, as a JSON object.</summary>
    public string? Evidence { get; init; }
}

/// <summary>A recorded result of a goal.</summary>
/// <param name="Id">Its id.</param>
/// <param name="GoalId">The goal.</param>
/// <param name="Kind">What kind of result.</param>
/// <param name="Title">A one-line title.</param>
/// <param name="State">Where it stands.</param>
/// <param name="RecordedUtc">When it was last recorded.</param>
/// <param name="Revision">Raised by every update, from 1.</param>
public sealed record GoalResult(Guid Id, Guid GoalId, GoalResultKind Kind, string Title, GoalResultState State, DateTimeOffset RecordedUtc, long Revision)
{
    /// <summary>Its public address.</summary>
    public string? Url { get; init; }
    /// <summary>Who it reached.</summary>
    public string? Audience { get; init; }
    /// <summary>A one-line summary.</summary>
    public string? Summary { get; init; }
    /// <summary>A stable outside id.</summary>
    public string? ExternalId { get; init; }
    /// <summary>When it happened.</summary>
    public DateTimeOffset OccurredAtUtc { get; init; }
    /// <summary>Supplementary fields, as a JSON object.</summary>
    public string? Evidence { get; init; }
}

/// <summary>One page of a goal's results, newest first.</summary>
public sealed record GoalResultPage(IReadOnlyList<GoalResult> Results, int Total, int Offset, bool HasMore);

/// <summary>The results that goals recorded for their owners.</summary>
public interface IGoalResultLedger
{
    /// <summary>Records or, by external id, updates a result; only the goal's current worker may.</summary>
    Task<GoalResult> RecordAsync(Guid goalId, string conversationId, string leaseToken, GoalResultDraft draft, CancellationToken ct = default);

    /// <summary>The goal's results after <paramref name="offset"/>, newest first.</summary>
    Task<GoalResultPage> ListAsync(Guid goalId, int offset = 0, int take = 30, CancellationToken ct = default);
}
