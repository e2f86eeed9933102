using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Native;

namespace SydeTor.Coding;

/// <summary>Whether the native agent worker a task ran in a checkout has stopped, before the task resumes there.</summary>
public static class CodingTaskWorkerRecovery
{
    /// <summary>
    /// True unless the worker last contained for <paramref name="taskId"/> in <paramref name="root"/> (its
    /// workload key) is still running.
    /// </summary>
    public static Task<bool> StoppedAsync(string root, string taskId, ILogger logger, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var workload = NativeLaneSupport.WorkloadKey(root, taskId);
        if (!ChildProcessLifetimeContainment.IsRunning(workload)) return Task.FromResult(true);
        logger.LogWarning("The task worker {Workload} of {Task} is still running.", workload, taskId);
        return Task.FromResult(false);
    }
}
