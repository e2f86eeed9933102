using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SydeTor.Coding.Permissions;

/// <summary>
/// Reads a repository's own permission rules (<c>permissions.allow</c> / <c>deny</c> in
/// <c>.milevan/settings.json</c>, else <c>.claude/settings.json</c>) and merges them with the
/// user's: deny rules always apply, allow rules only once the user allowed that exact content.
/// </summary>
public static class RepositoryPermissionRules
{
    private static readonly string[] SettingsFiles = [Path.Combine(".milevan", "settings.json"), Path.Combine(".claude", "settings.json")];

    /// <summary>Inspects the repository's settings file against the approvals of its content.</summary>
    public static async Task<RepositoryPermissionInspection> InspectAsync(string? repositoryRoot,
        ICodingRepositorySettingsApprovalStore? approvals, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(repositoryRoot)) return RepositoryPermissionInspection.None;
        var path = SettingsFiles.Select(file => Path.Combine(repositoryRoot, file)).FirstOrDefault(File.Exists);
        if (path is null) return RepositoryPermissionInspection.None;
        var content = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(content));
        var permissions = JsonNode.Parse(content)?["permissions"];
        var problems = new List<string>();
        var allow = Rules(permissions?["allow"], "allow", problems);
        var deny = Rules(permissions?["deny"], "deny", problems);
        var approved = allow.Count > 0 && approvals is not null
            && await approvals.IsApprovedAsync(repositoryRoot, sha256, ct).ConfigureAwait(false);
        return new RepositoryPermissionInspection(path, sha256, allow, deny, approved) { Problems = problems };
    }

    /// <summary>The user's rules plus the repository's deny rules, and its allow rules once approved.</summary>
    public static CodingPermissionRules Merge(CodingPermissionRules? user, RepositoryPermissionInspection? repository)
    {
        IEnumerable<string> approvedAllow = repository is { Approved: true } ? repository.Allow : [];
        return new CodingPermissionRules
        {
            Allow = [.. (user?.Allow ?? []).Concat(approvedAllow).Distinct(StringComparer.Ordinal)],
            Ask = [.. user?.Ask ?? []],
            Deny = [.. (user?.Deny ?? []).Concat(repository?.Deny ?? []).Distinct(StringComparer.Ordinal)],
        };
    }

    private static IReadOnlyList<string> Rules(JsonNode? node, string name, List<string> problems)
    {
        if (node is null) return [];
        if (node is not JsonArray array)
        {
            problems.Add($"permissions.{name} is not a list.");
            return [];
        }
        var rules = new List<string>();
        foreach (var item in array)
        {
            if (item is JsonValue value && value.TryGetValue<string>(out var text) && text.Trim().Length > 0) rules.Add(text.Trim());
            else problems.Add($"permissions.{name} entry {item?.ToJsonString() ?? "null"} is not a rule.");
        }
        return [.. rules.Distinct(StringComparer.Ordinal)];
    }
}
