using System.Diagnostics;

namespace SydeTor.Abstractions.Processes;

/// <summary>Captures and checks exact process identities (PID, start time, executable).</summary>
public static class ExactProcessIdentityInspector
{
    /// <summary>
    /// Start times read by different processes can differ by the platform's clock resolution, so two
    /// readings closer than this name the same start.
    /// </summary>
    private static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(1);

    /// <summary>The identity of the current process, or <c>null</c> when it cannot be read.</summary>
    public static ExactProcessIdentity? CaptureCurrent()
    {
        using var current = Process.GetCurrentProcess();
        return Capture(current);
    }

    /// <summary>The identity of <paramref name="process"/>, or <c>null</c> when it has exited or cannot be read.</summary>
    public static ExactProcessIdentity? Capture(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        try
        {
            if (process.HasExited) return null;
            var executable = process.MainModule?.FileName ?? Environment.ProcessPath;
            if (string.IsNullOrEmpty(executable)) return null;
            return new ExactProcessIdentity(process.Id, process.StartTime.ToUniversalTime(), Path.GetFullPath(executable));
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Same as <see cref="InspectInstance"/>.</summary>
    public static ExactProcessInspection Inspect(ExactProcessInstance instance) => InspectInstance(instance);

    /// <summary>Finds whether the recorded instance still runs, is gone, or its PID was reused.</summary>
    public static ExactProcessInspection InspectInstance(ExactProcessInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        Process process;
        try
        {
            process = Process.GetProcessById(instance.ProcessId);
        }
        catch (ArgumentException)
        {
            return new ExactProcessInspection(ExactProcessInspectionState.Absent, null);
        }

        var live = Capture(process);
        if (live is null)
        {
            // An exited process keeps its handle briefly; it no longer runs the recorded instance.
            bool exited;
            try { exited = process.HasExited; }
            catch (InvalidOperationException) { exited = true; }
            catch (System.ComponentModel.Win32Exception) { exited = false; }
            return new ExactProcessInspection(
                exited ? ExactProcessInspectionState.Absent : ExactProcessInspectionState.Unknown, process);
        }

        var same = (live.StartedAtUtc - instance.StartedAtUtc).Duration() < StartTolerance
            && PhysicalPathIdentity.Resolve(live.ExecutablePath) == PhysicalPathIdentity.Resolve(instance.ExecutablePath);
        return new ExactProcessInspection(
            same ? ExactProcessInspectionState.Running : ExactProcessInspectionState.Reused, process);
    }
}
