namespace SydeTor.Knowledge;

/// <summary>Strength of durable communication context. Context never legitimizes an otherwise unrelated fact.</summary>
public enum CommunicationContextAnchorStrength
{
    /// <summary>Reserved behavioral/selective-forgetting evidence: mentioned, not legitimizing.</summary>
    BehavioralEvidence,
    /// <summary>The exact original bytes are a message with durable identity.</summary>
    Message,
    /// <summary>An originally solicited reply.</summary>
    SolicitedReply,
    /// <summary>An elected reply to one conversation root.</summary>
    ThreadReply
}

/// <summary>A typed communication anchor.</summary>
public sealed record CommunicationContextAnchor
{
    public required string Key { get; init; }
    /// <summary>
    /// When not set, this is the first member, BehavioralEvidence, which never legitimizes
    /// anything.
    /// </summary>
    public CommunicationContextAnchorStrength Strength { get; init; }
}
