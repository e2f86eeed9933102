namespace SydeTor.Coding.Permissions;

/// <summary>
/// The permission rules a repository asks for in its settings file, the digest of that file's
/// content and whether the user allowed exactly that content.
/// </summary>
public sealed record RepositoryPermissionInspection(
    string? SettingsPath,
    string? Sha256,
    IReadOnlyList<string> Allow,
    IReadOnlyList<string> Deny,
    bool Approved)
{
    /// <summary>A repository without a settings file asks for nothing.</summary>
    public static RepositoryPermissionInspection None { get; } = new(null, null, [], [], false);

    /// <summary>Whether the repository has a settings file.</summary>
    public bool Exists => SettingsPath is not null;

    /// <summary>The entries of the file's rule lists that were skipped, each with why.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <summary>The repository asks to widen what runs unasked and the user has not allowed this content.</summary>
    public bool NeedsApproval => Allow.Count > 0 && !Approved;
}
