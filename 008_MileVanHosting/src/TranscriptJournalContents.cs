namespace MileVan.Hosting;

/// <summary>
/// Wire format for the persisted transcript journal: the transcript cells at save time and
/// the first message from which they still have to be reconciled.
/// </summary>
/// <param name="Entries">Transcript cells at save time, or null when none were stored.</param>
/// <param name="ReconcileFromMessage">First durable message not yet reconciled.</param>
public sealed record TranscriptJournalContents(
    IReadOnlyList<TranscriptEntry>? Entries,
    int ReconcileFromMessage);
