using SydeTor.Skills.Models;

namespace SydeTor.Agent.Runtime;

/// <summary>A permission request waiting for the person's answer, as a screen shows it.</summary>
public sealed record PendingPermissionRequest(
    string RequestId,
    string SkillId,
    string SkillName,
    string FunctionName,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<PermissionLevel> PermissionLevels,
    string? SessionId);
