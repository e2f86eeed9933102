namespace SydeTor.Coding.Permissions;

/// <summary>
/// Turn permission rules (Coding:Permissions): tool-id patterns to ask about, to deny, and to
/// allow. Ask and deny are checked first; an allow only suppresses a matched ask.
/// </summary>
public sealed class CodingPermissionRules
{
    /// <summary>Patterns whose calls are allowed without asking.</summary>
    public List<string> Allow { get; set; } = [];

    /// <summary>Patterns whose calls need the person's approval.</summary>
    public List<string> Ask { get; set; } = [];

    /// <summary>Patterns whose tools are switched off.</summary>
    public List<string> Deny { get; set; } = [];
}
