namespace SydeTor.Abstractions.Processes;

/// <summary>One running instance of a process: its PID together with its start time and executable.</summary>
/// <param name="ProcessId">The operating system process id.</param>
/// <param name="StartedAtUtc">When the process started, in UTC.</param>
/// <param name="ExecutablePath">The full path of the executable it runs.</param>
public sealed record ExactProcessInstance(int ProcessId, DateTime StartedAtUtc, string ExecutablePath);

/// <summary>
/// The exact identity of a process: a PID alone can be reused, so the start time and executable
/// are kept with it.
/// </summary>
/// <param name="ProcessId">The operating system process id.</param>
/// <param name="StartedAtUtc">When the process started, in UTC.</param>
/// <param name="ExecutablePath">The full path of the executable it runs.</param>
public sealed record ExactProcessIdentity(int ProcessId, DateTime StartedAtUtc, string ExecutablePath)
{
    /// <summary>The instance this identity names, for inspection.</summary>
    public ExactProcessInstance Instance => new(ProcessId, StartedAtUtc, ExecutablePath);
}
