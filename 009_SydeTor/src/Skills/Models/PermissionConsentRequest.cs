namespace SydeTor.Skills.Models;

/// <summary>A call that needs permissions the person has not granted yet.</summary>
public sealed record PermissionConsentRequest
{
    public required string SkillId { get; init; }
    public required string SkillName { get; init; }
    public required string FunctionName { get; init; }
    public required IReadOnlyList<SkillPermission> MissingPermissions { get; init; }

    /// <summary>The conversation the call runs in; null outside one.</summary>
    public string? SessionId { get; init; }
}
