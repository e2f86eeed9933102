namespace SydeTor.Abstractions.Context;

/// <summary>Severity of an audit issue; the order is meaningful (Info lowest).</summary>
public enum ContextPackAuditSeverity
{
    Info = 0,
    Notice = 1,
    Warning = 2,
    Blocking = 3,

    /// <summary>An audit that could not run; counts as blocking.</summary>
    Hard = Blocking
}

/// <summary>One finding of a context-pack audit.</summary>
public sealed record ContextPackAuditIssue
{
    public required string Code { get; init; }
    public ContextPackAuditSeverity Severity { get; init; }
    public string Message { get; init; } = "";
    public string? ItemId { get; init; }
    public string? SourceId { get; init; }

    /// <summary><c>remove-item</c>, <c>demote-item</c>, <c>prioritize-message-evidence</c> or <c>null</c>.</summary>
    public string? SuggestedAction { get; init; }
}

/// <summary>Receipt of a context-pack audit.</summary>
public sealed record ContextPackAuditResult
{
    public double Score { get; init; }
    public bool Passed { get; init; }
    public bool ShouldAttemptRepair { get; init; }
    public IReadOnlyList<ContextPackAuditIssue> Issues { get; init; } = [];
    public IReadOnlyDictionary<string, string> Signals { get; init; } = new Dictionary<string, string>();
}

/// <summary>Mechanical repair derived from an audit: item ids to remove, demote or prioritize.</summary>
public sealed record ContextPackRepairPlan
{
    public IReadOnlyList<string> RemoveItemIds { get; init; } = [];
    public IReadOnlyList<string> DemoteItemIds { get; init; } = [];
    public IReadOnlyList<string> PrioritizeItemIds { get; init; } = [];
}
