namespace SydeTor.Coding.Projects;

/// <summary>Whether the task's source stayed the same while a check ran.</summary>
public enum TaskPreviewCheckSource
{
    /// <summary>The source could not be read in full.</summary>
    Unknown,

    /// <summary>Unchanged from before the check to after it.</summary>
    Fresh,

    /// <summary>Changed while the check ran.</summary>
    Stale
}

/// <summary>The SHA-256 over the task's source files (path and content) and how many files it covers.</summary>
public sealed record TaskPreviewSourceSnapshot(string ContentSha256, int Files);

/// <summary>
/// The outcome of verifying or running a check: the revision it saved or ran (on a pass), what the browser
/// saw, the source state, and the hashes of the launch plan and of the evidence.
/// </summary>
public sealed record TaskPreviewCheckReceipt(
    TaskPreviewRun Run,
    Guid CheckId,
    Guid? RevisionId,
    bool Passed,
    string Message,
    TaskPreviewCheckObservation Observation,
    TaskPreviewCheckSource SourceState,
    TaskPreviewSourceSnapshot? SourceAfter,
    string LaunchPlanHash,
    string EvidenceHash);
