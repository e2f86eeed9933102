namespace SydeTor.PersonalMemory;

/// <summary>
/// The isolation key of personal memory: whose memories (tenant and subject) in which partition.
/// Two scopes see each other's memories only when all three parts are equal.
/// </summary>
public sealed record MemoryScope(string TenantId, string SubjectId, string? Partition = null);
