namespace SydeTor.Coding.Projects;

/// <summary>
/// A saved browser check of a task: every verified revision, oldest first, and the one in use.
/// <paramref name="Version"/> is what a change must name.
/// </summary>
public sealed record TaskPreviewSavedCheck(
    Guid Id,
    long Version,
    Guid ActiveRevisionId,
    IReadOnlyList<TaskPreviewCheckRevision> Revisions);

/// <summary>One verified definition of a check, with the hash of the evidence it passed on and the source snapshot then.</summary>
public sealed record TaskPreviewCheckRevision(
    Guid Id,
    TaskPreviewCheckDefinition Definition,
    DateTimeOffset VerifiedAt,
    string EvidenceHash,
    string? SourceFingerprint);
