namespace SydeTor.Coding.Commands;

/// <summary>A project file that could not be read, with what went wrong.</summary>
public sealed record ProjectCommandDiscoveryIssue(string SourcePath, string Message);

/// <summary>The commands found in one folder of a checkout.</summary>
/// <param name="RelativeDirectory">The folder searched, relative to the checkout ("." for the checkout itself).</param>
public sealed record ProjectCommandDiscoveryResult(
    string RelativeDirectory,
    IReadOnlyList<ProjectCommandCandidate> Candidates,
    IReadOnlyList<ProjectCommandDiscoveryIssue> Issues);
