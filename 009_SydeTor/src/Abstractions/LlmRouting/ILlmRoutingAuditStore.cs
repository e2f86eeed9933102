namespace SydeTor.Abstractions.LlmRouting;

/// <summary>The record of routing events: which models were chosen, by whom and why.</summary>
public interface ILlmRoutingAuditStore
{
    /// <summary>Adds one event.</summary>
    Task AppendAsync(LlmRoutingAuditEntry entry, CancellationToken ct = default);

    /// <summary>The events that match, newest first.</summary>
    Task<IReadOnlyList<LlmRoutingAuditEntry>> QueryAsync(LlmRoutingAuditQuery query, CancellationToken ct = default);
}

/// <summary>One routing event.</summary>
public sealed class LlmRoutingAuditEntry
{
    /// <summary>This event's id.</summary>
    public string AuditId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Links the events of one request.</summary>
    public string? CorrelationId { get; set; }

    /// <summary>When it happened (UTC).</summary>
    public DateTime OccurredAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>What happened, e.g. route-selected or preference-changed.</summary>
    public string EventKind { get; set; } = "";

    /// <summary>The session.</summary>
    public string? SessionId { get; set; }

    /// <summary>The turn.</summary>
    public string? TurnId { get; set; }

    /// <summary>Who made it happen.</summary>
    public string? Actor { get; set; }

    /// <summary>What started it.</summary>
    public string? Trigger { get; set; }

    /// <summary>The kind of work routed.</summary>
    public string? FunctionType { get; set; }

    /// <summary>The provider chosen.</summary>
    public string? Provider { get; set; }

    /// <summary>The model chosen.</summary>
    public string? Model { get; set; }

    /// <summary>Why.</summary>
    public string? Reason { get; set; }
}

/// <summary>Which routing events to read.</summary>
public sealed class LlmRoutingAuditQuery
{
    /// <summary>One event by id.</summary>
    public string? AuditId { get; set; }

    /// <summary>Events of one request.</summary>
    public string? CorrelationId { get; set; }

    /// <summary>Events of one session.</summary>
    public string? SessionId { get; set; }

    /// <summary>Events of one turn.</summary>
    public string? TurnId { get; set; }

    /// <summary>Events by one actor.</summary>
    public string? Actor { get; set; }

    /// <summary>Events with one trigger.</summary>
    public string? Trigger { get; set; }

    /// <summary>Events of one function type.</summary>
    public string? FunctionType { get; set; }

    /// <summary>Events of any of these function types.</summary>
    public IReadOnlyList<string>? FunctionTypes { get; set; }

    /// <summary>Events of one kind.</summary>
    public string? EventKind { get; set; }

    /// <summary>Events of any of these kinds.</summary>
    public IReadOnlyList<string>? EventKinds { get; set; }

    /// <summary>Events since this time (UTC).</summary>
    public DateTime? SinceUtc { get; set; }

    /// <summary>The most events returned.</summary>
    public int Limit { get; set; } = 100;

    /// <summary>The most events of each function type, with <see cref="FunctionTypes"/>.</summary>
    public int? LimitPerFunction { get; set; }
}
