namespace SydeTor.Coding.Commands;

/// <summary>
/// A build, run or test command read from a project file. It is only a proposal: the user reviews and saves
/// it before it can run.
/// </summary>
/// <param name="Id">Stable for the same source file, purpose and command.</param>
/// <param name="Purpose">Build, run or test.</param>
/// <param name="DisplayName">The project or script name.</param>
/// <param name="SourcePath">The project file it was read from, relative to the checkout.</param>
/// <param name="Reason">Why it was proposed.</param>
/// <param name="RelativeDirectory">The folder it runs in, relative to the checkout ("." for the checkout itself).</param>
/// <param name="Executable">The program to start.</param>
/// <param name="Arguments">Its arguments; <c>{reportPath}</c> marks where a test report is written.</param>
/// <param name="ExpectedEvidence">The report the command writes, if any.</param>
/// <param name="MetadataFingerprint">SHA-256 of the project file, so a changed file is noticed.</param>
public sealed record ProjectCommandCandidate(
    string Id,
    ProjectCommandPurpose Purpose,
    string DisplayName,
    string SourcePath,
    string Reason,
    string RelativeDirectory,
    string Executable,
    IReadOnlyList<string> Arguments,
    ProjectCommandExpectedEvidence ExpectedEvidence,
    string MetadataFingerprint);
