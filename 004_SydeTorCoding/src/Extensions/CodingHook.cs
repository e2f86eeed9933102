namespace SydeTor.Coding.Extensions;

/// <summary>The lifecycle events a hook can run at.</summary>
public enum CodingHookEvent
{
    SessionStart,
    UserPromptSubmit,
    Stop,
    SubagentStop,
    PreCompact,
    Notification,
    SessionEnd
}

/// <summary>Where an extension (command, skill or hook) comes from.</summary>
public enum ExtensionSource
{
    Builtin,
    User,
    Repository
}

/// <summary>One configured hook in settings (<c>Coding:Hooks:Entries</c>): the event, an optional matcher and the shell command.</summary>
public sealed class CodingHookConfiguration
{
    public CodingHookEvent Event { get; set; }

    /// <summary>A regular expression tested against the event's subject (source, reason or kind); null or "*" matches all.</summary>
    public string? Matcher { get; set; }

    public string Command { get; set; } = "";
}

/// <summary>A hook as it will run: event, matcher, command, and where it was declared.</summary>
public sealed record CodingHook(CodingHookEvent Event, string? Matcher, string Command, ExtensionSource Source, string Origin)
{
    /// <summary>The usable entries of <paramref name="configured"/> (blank commands dropped), tagged with their source.</summary>
    public static IReadOnlyList<CodingHook> From(IEnumerable<CodingHookConfiguration> configured, ExtensionSource source, string origin)
        => configured
            .Where(c => !string.IsNullOrWhiteSpace(c.Command))
            .Select(c => new CodingHook(c.Event, string.IsNullOrWhiteSpace(c.Matcher) ? null : c.Matcher, c.Command, source, origin))
            .ToList();
}

/// <summary>
/// A repository's <c>.milevan/hooks.json</c> as read: whether it exists, its hooks, the SHA-256 of
/// its bytes that an approval must match, whether that approval is on record, or why it was refused.
/// </summary>
public sealed record RepoHookInspection(
    string RepositoryRoot,
    string Path,
    bool Exists,
    IReadOnlyList<CodingHook> Hooks,
    string? Sha256,
    bool Approved,
    string? Problem = null)
{
    /// <summary>True when the file declares hooks that are not approved in this exact form.</summary>
    public bool NeedsApproval => Exists && Problem is null && Hooks.Count > 0 && !Approved;
}

/// <summary>Approvals of repository hook files, each an exact repository root plus the SHA-256 of the file.</summary>
public interface ICodingHookApprovalStore
{
    Task<bool> IsApprovedAsync(string repositoryRoot, string sha256, CancellationToken ct = default);

    Task ApproveAsync(string repositoryRoot, string sha256, CancellationToken ct = default);

    Task RevokeAsync(string repositoryRoot, CancellationToken ct = default);
}
