using System.Diagnostics;

namespace SydeTor.Abstractions.Processes;

/// <summary>What became of a recorded process instance.</summary>
public enum ExactProcessInspectionState
{
    /// <summary>The recorded instance is still running.</summary>
    Running,
    /// <summary>Alias of <see cref="Running"/>: the process is the recorded instance.</summary>
    Match = Running,
    /// <summary>No process has the recorded PID.</summary>
    Absent,
    /// <summary>Alias of <see cref="Absent"/>: the recorded instance has stopped.</summary>
    Stopped = Absent,
    /// <summary>Alias of <see cref="Absent"/>.</summary>
    Missing = Absent,
    /// <summary>The PID now belongs to a different process (another start time or executable).</summary>
    Reused,
    /// <summary>Alias of <see cref="Reused"/>: the PID is held by an unrelated process.</summary>
    Unrelated = Reused,
    /// <summary>Alias of <see cref="Reused"/>.</summary>
    Mismatch = Reused,
    /// <summary>A process has the PID but its start time or executable cannot be read.</summary>
    Unknown,
}

/// <summary>
/// The result of inspecting a recorded instance. While it is held, the live process it found (if any)
/// stays open, so its PID cannot be handed to another process between the check and its use.
/// </summary>
public sealed class ExactProcessInspection : IDisposable
{
    internal ExactProcessInspection(ExactProcessInspectionState state, Process? process)
    {
        State = state;
        Process = process;
    }

    /// <summary>What became of the recorded instance.</summary>
    public ExactProcessInspectionState State { get; }

    /// <summary>The live process holding the PID, when one does.</summary>
    public Process? Process { get; }

    /// <summary>Releases the live process handle.</summary>
    public void Dispose() => Process?.Dispose();
}
