namespace SydeTor.Knowledge;

/// <summary>
/// A pointer back into the persisted evidence: the source it lives in, the exact version it was read from, the range
/// it read, and enough of the quotation that a reader can recognise the spot without reopening the file.
/// </summary>
public sealed record EvidenceConnectionCitation(string Source, string Version, int Start, int End, string Quote, string Location);

/// <summary>
/// Pairs a citation with its reference range; record equality compares every field, OriginalBytes
/// included.
/// </summary>
public sealed record EvidenceConnectionHit(EvidenceConnectionCitation Citation, string OriginalBytes, int ReferenceStart, int ReferenceEnd);

/// <summary>
/// One key named across several sources, with its counts and deepest page.
/// </summary>
public sealed record EvidenceConnection(string Key, string Label, string Kind, int Sources, int Occurrences, int DeepestPage);
