namespace SydeTor.Coding.Projects;

/// <summary>What a preview diagnostic reports.</summary>
public enum TaskPreviewDiagnosticKind
{
    ConsoleWarning,
    ConsoleError,
    PageError,
    FailedRequest,
    HttpError
}

/// <summary>
/// One console message, page error or network failure seen in a preview. <paramref name="Message"/> and
/// <paramref name="Location"/> come from the page and are untrusted.
/// </summary>
public sealed record TaskPreviewDiagnostic(
    long Sequence,
    TaskPreviewDiagnosticKind Kind,
    DateTimeOffset ObservedAt,
    string? Message,
    string? Location,
    int? Line,
    int? Column,
    int? HttpStatus);

/// <summary>
/// Counts since the last clear; <paramref name="Dropped"/> entries fell out of the kept window and
/// <paramref name="Truncated"/> had their text shortened.
/// </summary>
public sealed record TaskPreviewDiagnosticSummary(
    int ConsoleWarnings,
    int ConsoleErrors,
    int PageErrors,
    int FailedRequests,
    int HttpErrors,
    int Dropped,
    int Truncated);

/// <summary>The diagnostics of a run: the counts and the most recent entries, oldest first.</summary>
public sealed record TaskPreviewDiagnosticsSnapshot(
    TaskPreviewRun Run,
    TaskPreviewDiagnosticSummary Summary,
    IReadOnlyList<TaskPreviewDiagnostic> Entries);
