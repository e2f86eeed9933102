namespace SydeTor.Skills.Models;

/// <summary>One permission a skill or tool asks the person for.</summary>
public sealed record SkillPermission
{
    public required string PermissionId { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public PermissionLevel Level { get; init; }
}
