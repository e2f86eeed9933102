namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>Who started a background shell and for what.</summary>
public enum BackgroundShellKind
{
    /// <summary>Started by the agent or an action under an owner key.</summary>
    Agent = 0,
    /// <summary>A command the user typed for the task.</summary>
    UserRequested = 1,
    /// <summary>A reviewed project command.</summary>
    Project = 2,
    /// <summary>A reviewed project build or test command whose result is evidence.</summary>
    ProjectBuildTestCommand = 3,
    /// <summary>An interactive terminal session.</summary>
    Terminal = 4
}
