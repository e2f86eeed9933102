namespace SydeTor.Coding.Goals;

/// <summary>What the user asks of a saved coding goal.</summary>
public enum CodingGoalControl
{
    /// <summary>Stop working until resumed.</summary>
    Pause,
    /// <summary>Continue a paused goal.</summary>
    Resume,
    /// <summary>End the goal.</summary>
    Cancel,
    /// <summary>Continue a goal whose attempt stopped, without a pause.</summary>
    Continue,
    /// <summary>Clear the goal: it ends unfinished.</summary>
    Discontinue,
}
