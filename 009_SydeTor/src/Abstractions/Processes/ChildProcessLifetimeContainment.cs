using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// Ties a child process tree to this process: when this process exits, the child and its
/// descendants are killed, so no workload outlives the host that started it.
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
    }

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
            AppDomain.CurrentDomain.ProcessExit -= OnHostExit;
    }
}
