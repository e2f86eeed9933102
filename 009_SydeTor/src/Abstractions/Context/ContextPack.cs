namespace SydeTor.Abstractions.Context;

/// <summary>The assembled, trimmed and audited evidence handed to a model.</summary>
public sealed record ContextPack
{
    public string Purpose { get; init; } = "";
    public string Audience { get; init; } = "";
    public IReadOnlyList<ContextItem> Items { get; init; } = [];
    public IReadOnlyList<ContextSource> Sources { get; init; } = [];
    public ContextPolicy Policy { get; init; } = new();
    public int EstimatedTokens { get; init; }
    public ContextQueryPlan Plan { get; init; } = new();
    public ContextCoverage Coverage { get; init; } = new();

    /// <summary>Audit receipt; <c>null</c> when no auditor ran.</summary>
    public ContextPackAuditResult? Audit { get; init; }

    /// <summary>Whether the pack carries a failed audit with a blocking issue.</summary>
    public bool HasBlockingAuditFailure =>
        Audit is { Passed: false } audit && audit.Issues.Any(i => i.Severity >= ContextPackAuditSeverity.Blocking);
}
