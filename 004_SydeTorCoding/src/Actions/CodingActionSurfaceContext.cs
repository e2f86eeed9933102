namespace SydeTor.Coding.Actions;

/// <summary>
/// What a conversation shows at the moment an action bar is drawn: whether the work left changes
/// behind, whether it runs in a task worktree and whether its acceptance passed. A placement's
/// <see cref="CodingActionCondition"/> is judged against it.
/// </summary>
public sealed record CodingActionSurfaceContext(
    bool HasPostWorkChanges,
    bool HasTaskWorktree,
    bool AcceptancePassed);
