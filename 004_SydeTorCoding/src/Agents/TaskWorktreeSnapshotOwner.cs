using System.Diagnostics;

namespace SydeTor.Coding.Agents;

/// <summary>The process that copies current changes into a new task worktree; its start time tells it apart from a later process with the same id.</summary>
public sealed record TaskWorktreeSnapshotOwner(int ProcessId, long StartTicksUtc)
{
    /// <summary>This process.</summary>
    public static TaskWorktreeSnapshotOwner CurrentProcess()
    {
        using var process = Process.GetCurrentProcess();
        return new(process.Id, process.StartTime.ToUniversalTime().Ticks);
    }
}
