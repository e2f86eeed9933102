using System.Text.RegularExpressions;
using SydeTor.Abstractions.Processes;

namespace SydeTor.Coding.Commands;

/// <summary>
/// A project command as the user reviewed it: the program and its arguments (argv only, never a shell line),
/// the folder it runs in relative to the task's checkout, the names of the environment variables it may see,
/// its timeout and the evidence it is expected to leave.
/// </summary>
public sealed partial record TaskProjectCommandDefinition(
    string Executable,
    IReadOnlyList<string> Arguments,
    string RelativeDirectory,
    IReadOnlyList<string> EnvironmentReferences,
    int TimeoutSeconds,
    ProjectCommandExpectedEvidence ExpectedEvidence)
{
    /// <summary>The timeout a discovered command starts with.</summary>
    public const int DefaultTimeoutSeconds = 600;

    /// <summary>The definition a discovered command proposes, before any review.</summary>
    public static TaskProjectCommandDefinition From(ProjectCommandCandidate candidate) => new(
        candidate.Executable, [.. candidate.Arguments], candidate.RelativeDirectory, [], DefaultTimeoutSeconds, candidate.ExpectedEvidence);

    /// <summary>Throws <see cref="ArgumentException"/>, naming <paramref name="displayName"/>, when the definition cannot be saved.</summary>
    public void Check(string displayName)
    {
        string? problem =
            string.IsNullOrWhiteSpace(Executable) || Executable.Trim() != Executable ? "Give the program to run, without surrounding spaces."
            : Executable.Any(char.IsControl) || Arguments.Any(a => a is null || a.Contains('\0')) ? "Remove control characters from the program and its arguments."
            : Arguments.Count > 256 ? "Use at most 256 arguments."
            : TimeoutSeconds is < 1 or > 86_400 ? "Use a timeout between 1 second and 24 hours."
            : EnvironmentReferences.Count > 64 || EnvironmentReferences.Any(name => name is null || !EnvironmentName().IsMatch(name))
                ? "Name each environment variable with letters, digits and underscores, not starting with a digit."
            : EnvironmentReferences.Distinct(StringComparer.Ordinal).Count() != EnvironmentReferences.Count ? "Name each environment variable once."
            : !Enum.IsDefined(ExpectedEvidence) ? "Choose the evidence the command leaves."
            : RelativeDirectory is null || Path.IsPathRooted(RelativeDirectory) || RelativeDirectory.Split('/', '\\').Contains("..")
                ? "Keep the working folder inside the task's checkout."
            : null;
        if (problem is not null) throw new ArgumentException($"{displayName}: {problem}");
    }

    /// <summary>
    /// The folder the command runs in under <paramref name="workingDirectory"/> and its physical identity, so a
    /// folder replaced by a link or moved since the review is noticed.
    /// </summary>
    public (string FullPath, string Identity) ObserveDirectory(string workingDirectory)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workingDirectory));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(root, RelativeDirectory.Length == 0 ? "." : RelativeDirectory)));
        if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException("Keep the working folder inside the task's checkout.");
        return (full, PhysicalPathIdentity.Resolve(full));
    }

    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,127}$")]
    private static partial Regex EnvironmentName();
}
