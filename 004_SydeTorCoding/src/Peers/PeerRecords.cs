namespace SydeTor.Coding.Peers;

/// <summary>A paired device as the peer service lists it.</summary>
public sealed record PeerIdentity
{
    public required string DeviceId { get; init; }
    public string DisplayName { get; init; } = "";
    public bool Online { get; init; } = true;
}

/// <summary>A graphics adapter of a peer.</summary>
public sealed record PeerGpu
{
    public string Name { get; init; } = "";
    public long? DedicatedMemoryBytes { get; init; }
    public bool UnifiedMemory { get; init; }
}

/// <summary>A peer's processor, memory and graphics.</summary>
public sealed record PeerHardware
{
    public string? CpuName { get; init; }
    public int? LogicalProcessors { get; init; }
    public long? TotalMemoryBytes { get; init; }
    public IReadOnlyList<PeerGpu> Gpus { get; init; } = [];
}

/// <summary>A model provider (agent CLI or local inference server) on a peer.</summary>
public sealed record PeerProvider
{
    public string ProviderId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool Available { get; init; }
    public string? Status { get; init; }
    public bool LocalInference { get; init; }
    public IReadOnlyList<string> Models { get; init; } = [];
    public IReadOnlyList<string> ExecutionModes { get; init; } = [];
}

/// <summary>A repeatable job a peer advertises (a build, a check).</summary>
public sealed record PeerJob
{
    public string JobId { get; init; } = "";
    public string? Description { get; init; }
    public bool Available { get; init; }
}

/// <summary>What a peer can do now: platform, hardware, providers, jobs and how busy it is.</summary>
public sealed record PeerCapabilities
{
    public string? Platform { get; init; }
    public string? Architecture { get; init; }
    public PeerHardware? Hardware { get; init; }
    public IReadOnlyList<PeerProvider> Providers { get; init; } = [];
    public IReadOnlyList<PeerJob> Jobs { get; init; } = [];
    public int ActiveWork { get; init; }
}

/// <summary>What a piece of delegated work needs of a peer; null and false ask for nothing.</summary>
public sealed record PeerRequirements(
    string? Platform,
    string? Architecture,
    long? MinMemoryBytes,
    long? MinGpuMemoryBytes,
    bool Gpu,
    string? Provider,
    string? Model,
    bool LocalInference,
    string? PeerId,
    string? JobId,
    string ExecutionMode,
    int? MinLogicalProcessors);

/// <summary>A paired peer looked at for a request: what it can do (null when it did not answer) and, when it cannot take the work, why.</summary>
public sealed record PeerCandidate(PeerIdentity Peer, PeerCapabilities? Capabilities)
{
    /// <summary>Why the peer cannot take the work; null when it meets the request.</summary>
    public string? Reason { get; init; }

    /// <summary>Whether the peer meets the request.</summary>
    public bool Matches => Reason is null;
}

/// <summary>Work handed to a peer.</summary>
public sealed record PeerAssignment
{
    public required string DeviceId { get; init; }
    public required string Goal { get; init; }
    public string ExecutionMode { get; init; } = "headless";
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public string? JobId { get; init; }
    public string? SourceRevision { get; init; }
    public string? SourceInstructions { get; init; }
    public string? Constraints { get; init; }
    public string? SuccessCriteria { get; init; }
    public IReadOnlyList<string> ExpectedArtifacts { get; init; } = [];
    public string? ScopeId { get; init; }
}

/// <summary>The peer service's receipt for an assignment.</summary>
public sealed record PeerWorkHandle
{
    public required string WorkId { get; init; }
    public string DeviceId { get; init; } = "";
    public string Status { get; init; } = "";
}

/// <summary>Delegated work as the peer service reports it.</summary>
public sealed record PeerWork
{
    public required string WorkId { get; init; }
    public string DeviceId { get; init; } = "";
    public string Status { get; init; } = "";
    public long Sequence { get; init; }
    public string? ScopeId { get; init; }
    public string? Goal { get; init; }
    public string? SuccessCriteria { get; init; }
    public IReadOnlyList<string> ExpectedArtifacts { get; init; } = [];
    public string? Result { get; init; }
    public IReadOnlyList<string> Artifacts { get; init; } = [];
    public string? Error { get; init; }
    public string? CompletionNotice { get; init; }
}
