using System.Text.Json;

namespace MileVan.Hosting;

/// <summary>
/// Lifecycle state of one tool call from a turn trace, as reported by the CLI's
/// Copilot native lane (the semantics mirror the SDK's tool lifecycle events:
/// start, then completed or failed):
///
/// - <see cref="Running"/>: started and not yet finished.
/// - <see cref="Completed"/>: the CLI reported the tool finished.
/// - <see cref="Failed"/>: the CLI reported the tool failed.
/// - <see cref="Unknown"/>: the turn ended (or the recording predates the lifecycle
///   events the writer reads) without this tool ever reporting a terminal state.
/// </summary>
public enum ToolCallState
{
    /// <summary>
    /// Used by a call that has started and has no terminal report yet.
    /// </summary>
    Running,
    /// <summary>The name some views give <see cref="Running"/>: requested and not yet reported.</summary>
    Requested = Running,
    Completed,
    Failed,
    /// <summary>
    /// Used for any call still without a terminal report when the turn ends, including recordings
    /// with no lifecycle events.
    /// </summary>
    Unknown,
    /// <summary>The name some views give <see cref="Unknown"/>: stopped before it reported an end.</summary>
    Blocked = Unknown,
    InProgress = Running,
    Succeeded = Completed,
}
