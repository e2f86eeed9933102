using System.Diagnostics;

namespace SydeTor.Abstractions.Processes;

/// <summary>A started child process with redirected streams, read line by line or as streams.</summary>
public interface IChildProcess : IDisposable
{
    int Id { get; }
    StreamWriter StandardInput { get; }
    StreamReader StandardOutput { get; }
    bool HasExited { get; }
    int ExitCode { get; }

    /// <summary>Raised per standard-output line after <see cref="BeginOutputReadLine"/>; null at the end of the stream.</summary>
    event Action<string?>? OutputLineReceived;

    /// <summary>Raised per standard-error line after <see cref="BeginErrorReadLine"/>; null at the end of the stream.</summary>
    event Action<string?>? ErrorLineReceived;

    void BeginOutputReadLine();
    void BeginErrorReadLine();

    /// <summary>Waits for the exit and, where lines are read by event, for the end of those streams.</summary>
    Task WaitForExitAsync(CancellationToken ct = default);

    void Kill(bool entireProcessTree);

    /// <summary>The operating-system process behind this child, for diagnostics and containment; null once it is gone.</summary>
    Process? AttachDiagnosticsProcess();
}
