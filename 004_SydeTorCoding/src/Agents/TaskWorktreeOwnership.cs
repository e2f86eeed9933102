namespace SydeTor.Coding.Agents;

/// <summary>Who owns the checkout a task works in.</summary>
public enum TaskWorktreeOwnership
{
    /// <summary>A worktree made for the task under the profile's worktree folder; removing the task removes it.</summary>
    Managed,

    /// <summary>An existing linked checkout the task borrows; it is left in place.</summary>
    Borrowed,

    /// <summary>The project's own checkout.</summary>
    Local,

    /// <summary>A fork's use of its source task's worktree; the source keeps owning it.</summary>
    Child,

    /// <summary>The name the app's panel uses for <see cref="Managed"/>.</summary>
    Owned = Managed,
}
