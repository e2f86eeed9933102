namespace SydeTor.Coding.Routing;

/// <summary>How a test run came out, judged from its command and the report it wrote.</summary>
public enum CodingTestRunStatus
{
    Passed,
    TestFailures,
    NoTests,
    CommandFailed,
    ArtifactMissing,
    ArtifactInvalid,
    Inconsistent,
    SourceUnavailable,
    SourceChangedDuringTests,
}

/// <summary>The test counts a report gives.</summary>
public sealed record CodingTestCounts(int Total, int Executed, int Passed, int Failed, int Errors, int Skipped);

/// <summary>
/// The checkout a test run read: its branch or tag (null when detached), commit (null while unborn), the
/// checkout's identity and a fingerprint of its content.
/// </summary>
public sealed record CodingTestSourceSnapshot(string? Reference, string? Revision, string CheckoutIdentity, string ContentSha256);

/// <summary>The command a test run used: the program, its arguments, working folder and a fingerprint of its environment.</summary>
public sealed record CodingTestCommandIdentity(string Executable, IReadOnlyList<string> Arguments, string WorkingDirectory, string EnvironmentFingerprint);

/// <summary>One failed or errored test a report names, with where it failed when the report says.</summary>
public sealed record CodingTestFailure(string Kind, string Name, string? File, int? Line, string? Message);

/// <summary>
/// What a test run proved: its status and counts, the command and source it ran at (and the source after it),
/// when it finished, the SHA-256 of its raw report and captured output, and the ids under which those were
/// kept (null when they were not).
/// </summary>
public sealed record CodingTestEvidence
{
    public required Guid RunId { get; init; }
    public required CodingTestRunStatus Status { get; init; }
    public CodingTestReportKind ReportKind { get; init; }
    public CodingTestCounts? Counts { get; init; }
    public string? Message { get; init; }
    public CodingTestCommandIdentity? Command { get; init; }
    public CodingTestSourceSnapshot? Source { get; init; }
    public CodingTestSourceSnapshot? SourceAfter { get; init; }
    public DateTime FinishedUtc { get; init; }
    public TimeSpan? Duration { get; init; }
    public string? RawReportSha256 { get; init; }
    public string? CommandOutputSha256 { get; init; }
    public string? ReportArtifactId { get; init; }
    public string? CommandOutputArtifactId { get; init; }
    public IReadOnlyList<CodingTestFailure> Failures { get; init; } = [];
}

/// <summary>
/// Keeps a test run's raw report and captured output with its conversation, so the evidence can be read
/// again later. Each returns the id the bytes were kept under, or null when they were not kept.
/// </summary>
public interface ICodingTestReportArtifacts
{
    Task<string?> RetainAsync(string conversationId, CodingTestEvidence evidence, ReadOnlyMemory<byte> report, CancellationToken ct);

    Task<string?> RetainOutputAsync(string conversationId, CodingTestEvidence evidence, ReadOnlyMemory<byte> output, CancellationToken ct);
}
