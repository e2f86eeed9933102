using System.Text.Json;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Categories of deterministic turn failure the detector reports
/// (<c>milevan-conversation-improvement</c> spec, requirement
/// <c>Deterministic finding schema</c>).
/// </summary>
public enum TurnDiagnosticKind
{
    /// <summary>An exception message recorded by the turn telemetry.</summary>
    Exception,

    /// <summary>An assistant message that reads as an error.</summary>
    ErrorText,

    /// <summary>A tool call that failed.</summary>
    ToolError,

    /// <summary>An assistant message declining to perform the request.</summary>
    Decline,
}
