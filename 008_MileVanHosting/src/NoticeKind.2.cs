namespace MileVan.Hosting;

/// <summary>What a workspace notice reports.</summary>
public enum NoticeKind
{
    /// <summary>
    /// LaneSelected is the default (zero) value, not Info.
    /// </summary>
    LaneSelected,
    HandOff,
    LanesExhausted,
    Error,
    Cancelled,
    Compaction,
    Info,
    Secret,
}
