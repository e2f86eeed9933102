/*
 * Carries one diagnostic: its kind, message, and optional details, exception and tool name.
 */
namespace MileVan.Hosting.Improvement;

public sealed record TurnDiagnostic(
    TurnDiagnosticKind Kind,
    string Message,
    string? Details = null,
    Exception? Exception = null,
    string? ToolName = null);
