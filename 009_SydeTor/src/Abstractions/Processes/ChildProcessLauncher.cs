/*
 * Runs a ProcessStartInfo as an IChildProcess. Start wraps the Process before starting it, so the
 * wrapper is subscribed to the process's output and error events, and returns null when no new
 * process starts. The wrapper passes each member through to the Process it owns.
 */
using System.Diagnostics;

namespace SydeTor.Abstractions.Processes;

/// <summary>Starts child processes as <see cref="IChildProcess"/>.</summary>
public static class ChildProcessLauncher
{
    /// <summary>Starts the process; null when the start reused an existing process and started none.</summary>
    public static IChildProcess? Start(ProcessStartInfo start)
    {
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        var child = new ChildProcess(process);
        if (process.Start())
            return child;
        // Process.Start returns false when it reused an existing process, so this unused Process
        // object is released.
        process.Dispose();
        return null;
    }

    private sealed class ChildProcess : IChildProcess
    {
        private readonly Process _process;

        public ChildProcess(Process process)
        {
            _process = process;
            // e.Data is null at the end of the stream, and it is passed on as is, so subscribers
            // can see the end.
            process.OutputDataReceived += (_, e) => OutputLineReceived?.Invoke(e.Data);
            process.ErrorDataReceived += (_, e) => ErrorLineReceived?.Invoke(e.Data);
        }

        public event Action<string?>? OutputLineReceived;
        public event Action<string?>? ErrorLineReceived;

        public int Id => _process.Id;
        public StreamWriter StandardInput => _process.StandardInput;
        public StreamReader StandardOutput => _process.StandardOutput;
        public bool HasExited => _process.HasExited;
        public int ExitCode => _process.ExitCode;

        public void BeginOutputReadLine() => _process.BeginOutputReadLine();
        public void BeginErrorReadLine() => _process.BeginErrorReadLine();
        public Task WaitForExitAsync(CancellationToken ct = default) => _process.WaitForExitAsync(ct);
        public void Kill(bool entireProcessTree) => _process.Kill(entireProcessTree);
        /// <summary>
        /// Hands out the same Process that Dispose releases, so it is valid only until this child
        /// is disposed.
        /// </summary>
        public Process? AttachDiagnosticsProcess() => _process.HasExited ? null : _process;
        public void Dispose() => _process.Dispose();
    }
}
