namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>A snapshot of one background shell.</summary>
public sealed record BackgroundShellInfo
{
    /// <summary>The shell id, unique within the manager.</summary>
    public required string Id { get; init; }

    /// <summary>The owner key (task or session id) the shell belongs to.</summary>
    public required string Owner { get; init; }

    /// <summary>An optional display name.</summary>
    public string? Name { get; init; }

    /// <summary>The command line, or the shell program for a terminal.</summary>
    public required string Command { get; init; }

    /// <summary>The folder the process started in.</summary>
    public required string WorkingDirectory { get; init; }

    public BackgroundShellKind Kind { get; init; }

    public BackgroundShellStatus Status { get; init; }

    /// <summary>The process exit code once it has exited.</summary>
    public int? ExitCode { get; init; }

    public DateTime StartedUtc { get; init; }

    /// <summary>The reviewed project command invocation this run carries out, if any.</summary>
    public Guid? ProjectInvocation { get; init; }

    /// <summary>A one-line result of a finished project command (exit code and report counts).</summary>
    public string? ProjectCommandResult { get; init; }

    /// <summary>True when older output was dropped by the retention limit.</summary>
    public bool OutputIncomplete { get; init; }

    public bool IsRunning => Status is BackgroundShellStatus.Running or BackgroundShellStatus.Stopping;
}
