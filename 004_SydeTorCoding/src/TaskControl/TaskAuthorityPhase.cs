namespace SydeTor.Coding.TaskControl;

/// <summary>How far a task's checkout lets work run in it.</summary>
public enum TaskAuthorityPhase
{
    /// <summary>The checkout is a Git repository with a commit: work may run.</summary>
    Ready,

    /// <summary>The checkout is there but not Git-ready yet (no repository, or no commit): only reads run.</summary>
    Unready,

    /// <summary>The checkout must be reviewed first (an interrupted integration, a moved or missing worktree): nothing runs.</summary>
    Blocked,
}
