namespace SydeTor.Coding.Comparison;

/// <summary>Where one side of a comparison stands.</summary>
public enum SideBySidePaneStatus
{
    NotStarted,
    Starting,
    Running,
    Done,
    Stopped,
    Error,

    /// <summary>The side was still running when the comparison was saved and cannot finish.</summary>
    Interrupted,

    /// <summary>The name the live panel gives <see cref="Done"/>.</summary>
    Completed = Done,

    /// <summary>The name the live panel gives <see cref="Stopped"/>.</summary>
    Cancelled = Stopped,

    /// <summary>The name the live panel gives <see cref="Error"/>.</summary>
    Failed = Error,
}
