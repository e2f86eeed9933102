using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// Ties a child process tree to this process: when this process exits, the child and its
/// descendants are killed, so no workload outlives the host that started it. While contained, the child is
/// recorded under its workload key, so a later host can tell whether a workload of a crashed one still runs.
/// </summary>
public sealed class ChildProcessLifetimeContainment : IDisposable
{
    private readonly Process _process;
    private readonly string _workload;
    private readonly ILogger _logger;
    private int _disposed;

    private ChildProcessLifetimeContainment(Process process, string workload, ILogger logger)
    {
        _process = process;
        _workload = workload;
        _logger = logger;
        AppDomain.CurrentDomain.ProcessExit += OnHostExit;
        Directory.CreateDirectory(RecordDirectory);
        File.WriteAllText(RecordPath(workload), $"{process.Id} {process.StartTime.ToUniversalTime().Ticks}");
    }

    /// <summary>Where the records of contained workloads are kept.</summary>
    public static string RecordDirectory => Path.Combine(Path.GetTempPath(), "sydetor-workloads");

    /// <summary>
    /// Whether the process last contained under <paramref name="workloadKey"/> still runs (same id and start
    /// time). A record whose process is gone is removed.
    /// </summary>
    public static bool IsRunning(string workloadKey)
    {
        var path = RecordPath(workloadKey);
        string[] parts;
        try { parts = File.ReadAllText(path).Split(' '); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
        try
        {
            using var process = Process.GetProcessById(int.Parse(parts[0]));
            if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == long.Parse(parts[1])) return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException or IndexOutOfRangeException or System.ComponentModel.Win32Exception) { }
        File.Delete(path);
        return false;
    }

    private static string RecordPath(string workloadKey) => Path.Combine(RecordDirectory, workloadKey + ".json");

    /// <summary>Contains <paramref name="process"/> under <paramref name="workloadKey"/> until disposed.</summary>
    public static ChildProcessLifetimeContainment Attach(Process process, string workloadKey, ILogger logger) =>
        new(process, workloadKey, logger);

    private void OnHostExit(object? sender, EventArgs e)
    {
        try
        {
            if (!_process.HasExited)
            {
                _logger.LogInformation("Stopping workload {Workload} as the host exits.", _workload);
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            AppDomain.CurrentDomain.ProcessExit -= OnHostExit;
            // A later workload under the same key may have replaced the record; only this one's is removed.
            try { if (File.ReadAllText(RecordPath(_workload)).StartsWith(_process.Id + " ", StringComparison.Ordinal)) File.Delete(RecordPath(_workload)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
