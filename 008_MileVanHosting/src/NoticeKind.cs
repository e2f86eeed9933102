namespace MileVan.Hosting;

/// <summary>
/// A typed inline notice rendered in the transcript timeline between turns:
/// a lane hand-off (or that all lanes are exhausted), an error banner with retry,
/// or a cancellation marker.
/// </summary>
public enum NoticeKind
{
    /// <summary>A lane was selected, with a short reason label.</summary>
    LaneSelected,

    /// <summary>The turn handed off from one lane to another.</summary>
    HandOff,

    /// <summary>Every lane is exhausted; no lane to run.</summary>
    LanesExhausted,

    /// <summary>An error banner, with retry.</summary>
    Error,

    /// <summary>The turn was cancelled by the person.</summary>
    Cancelled,

    /// <summary>Prompt compaction: the transcript was condensed into a summary to free context.</summary>
    Compaction,

    /// <summary>Informational message broadcast to the thread (e.g. <c>/inject</c>).</summary>
    Info,

    /// <summary>Secret handling notice (a secret reference a tool resolved, or a blocked secret-print).</summary>
    Secret,
}
