using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Permissions;

/// <summary>
/// The permission policy a turn runs under: its mode and the merged tool rules.
/// </summary>
public sealed record CodingPermissionPolicy
{
    public CodingPermissionMode Mode { get; init; }

    public CodingPermissionRules Rules { get; init; } = new();

    /// <summary>Tool-id patterns switched off for the turn.</summary>
    public IReadOnlyList<string> Deny => Rules.Deny;

    /// <summary>Tool-id patterns whose calls run without asking.</summary>
    public IReadOnlyList<string> Allow => Rules.Allow;

    /// <summary>
    /// True when the policy leaves some call to the person or forbids it, which a native CLI lane
    /// (running its own tools) cannot honour.
    /// </summary>
    public bool Restricts => Mode != CodingPermissionMode.Auto || Rules.Ask.Count > 0 || Rules.Deny.Count > 0;

    /// <summary>
    /// The verdict on a call of <paramref name="toolId"/> with <paramref name="effect"/>: a deny rule
    /// refuses it; an ask rule, <see cref="CodingPermissionMode.Ask"/> for any call that changes
    /// something, or <see cref="CodingPermissionMode.AskRisky"/> for one that changes more than the
    /// agent's own state asks first, unless an allow rule matches; anything else runs.
    /// </summary>
    public CodingPermissionDecision Decide(string toolId, ToolSideEffect effect)
    {
        bool Matched(IEnumerable<string> patterns) => patterns.Any(p => Matches(p, toolId));
        if (Matched(Deny))
            return new(CodingPermissionVerdict.Deny, $"{toolId} is turned off (Coding:Permissions:Deny).");
        var readOnly = effect is ToolSideEffect.None or ToolSideEffect.ReadOnly or ToolSideEffect.Read;
        var asks = Matched(Rules.Ask)
            || Mode == CodingPermissionMode.Ask && !readOnly
            || Mode == CodingPermissionMode.AskRisky && !readOnly && effect != ToolSideEffect.AgentStateChange;
        return asks && !Matched(Allow)
            ? new(CodingPermissionVerdict.Ask, $"{toolId} needs the person's approval (permission mode {Name(Mode)}).")
            : new(CodingPermissionVerdict.Allow, null);
    }

    /// <summary>Folders outside the workspace that the turn is trusted to write in (full paths).</summary>
    public IReadOnlyList<string> TrustedWriteRoots { get; init; } = [];

    /// <summary>This policy with <paramref name="root"/> trusted for writes as well.</summary>
    public CodingPermissionPolicy WithTrustedWriteRoot(string root) =>
        this with { TrustedWriteRoots = [.. TrustedWriteRoots, Path.GetFullPath(root)] };

    /// <summary>The policy for <paramref name="mode"/> under <paramref name="rules"/> (none when null).</summary>
    public static CodingPermissionPolicy From(CodingPermissionMode mode, CodingPermissionRules? rules) =>
        new() { Mode = mode, Rules = rules ?? new() };

    /// <summary>The settings name of a mode: <c>auto</c>, <c>ask-risky</c> or <c>ask</c>.</summary>
    public static string Name(CodingPermissionMode mode) => mode switch
    {
        CodingPermissionMode.Ask => "ask",
        CodingPermissionMode.AskRisky => "ask-risky",
        _ => "auto"
    };

    /// <summary>Reads a settings name (any casing, surrounding blanks ignored); false for anything else.</summary>
    public static bool TryParse(string? text, out CodingPermissionMode mode)
    {
        switch (text?.Trim().ToLowerInvariant())
        {
            case "auto":
                mode = CodingPermissionMode.Auto;
                return true;
            case "ask-risky":
                mode = CodingPermissionMode.AskRisky;
                return true;
            case "ask":
                mode = CodingPermissionMode.Ask;
                return true;
            default:
                mode = CodingPermissionMode.Default;
                return false;
        }
    }

    /// <summary>The mode of the two that asks more.</summary>
    public static CodingPermissionMode Stricter(CodingPermissionMode a, CodingPermissionMode b) =>
        (CodingPermissionMode)Math.Max((int)a, (int)b);

    /// <summary>
    /// Whether a rule pattern names a tool id: compared case-insensitively, with <c>*</c> standing
    /// for any run of characters (<c>git.*</c> matches <c>git.commit</c>). Blank patterns match nothing.
    /// </summary>
    public static bool Matches(string pattern, string toolId)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return false;
        var parts = pattern.Trim().Split('*');
        if (parts.Length == 1)
            return string.Equals(parts[0], toolId, StringComparison.OrdinalIgnoreCase);
        if (!toolId.StartsWith(parts[0], StringComparison.OrdinalIgnoreCase)
            || !toolId.EndsWith(parts[^1], StringComparison.OrdinalIgnoreCase)
            || toolId.Length < parts[0].Length + parts[^1].Length)
            return false;
        var position = parts[0].Length;
        var end = toolId.Length - parts[^1].Length;
        for (var i = 1; i < parts.Length - 1; i++)
        {
            var found = toolId.IndexOf(parts[i], position, end - position, StringComparison.OrdinalIgnoreCase);
            if (found < 0)
                return false;
            position = found + parts[i].Length;
        }
        return true;
    }
}
