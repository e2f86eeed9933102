namespace SydeTor.Coding.Routing;

/// <summary>
/// One repository-owned completion command: an executable and its argv, run in the workspace and
/// judged by its exit code and, when set, by text its output must contain.
/// </summary>
public sealed record CodingAcceptanceCommand
{
    /// <summary>Label shown with the check's result.</summary>
    public string Name { get; init; } = "";

    /// <summary>Executable to run; never a shell string.</summary>
    public string FileName { get; init; } = "";

    /// <summary>Arguments, one per element (argv-only).</summary>
    public List<string> Arguments { get; init; } = [];

    /// <summary>Working directory relative to the repository root; empty means the root.</summary>
    public string? WorkingDirectory { get; init; }

    /// <summary>Seconds the command may run before it counts as timed out.</summary>
    public int TimeoutSeconds { get; init; } = 600;

    /// <summary>Exit code that means success.</summary>
    public int ExpectedExitCode { get; init; }

    /// <summary>Text the output must contain for the check to pass, or null.</summary>
    public string? RequiredOutput { get; init; }

    /// <summary>Test report format the command writes, when it is a test run.</summary>
    public CodingTestReportKind? ReportKind { get; init; }

    /// <summary>Why this command cannot run as configured, or null when it can.</summary>
    public string? ValidationError()
    {
        if (string.IsNullOrWhiteSpace(Name))
            return "Name the check.";
        if (string.IsNullOrWhiteSpace(FileName))
            return "Give the program to run.";
        if (FileName.Any(char.IsWhiteSpace) && !File.Exists(FileName))
            return "Give the program alone; put its arguments one per line.";
        if (TimeoutSeconds is < 1 or > 86_400)
            return "Use a timeout between 1 second and 24 hours.";
        if (WorkingDirectory is { Length: > 0 } directory
            && (Path.IsPathRooted(directory) || directory.Split('/', '\\').Contains("..")))
            return "Keep the working directory inside the repository.";
        return null;
    }
}

/// <summary>Test report formats an acceptance command can leave behind.</summary>
public enum CodingTestReportKind
{
    Trx = 0,
    JUnit = 1
}
