namespace SydeTor.Coding.Permissions;

/// <summary>Approvals of a repository's tracked permission settings, each an exact repository root plus the SHA-256 of those settings.</summary>
public interface ICodingRepositorySettingsApprovalStore
{
    Task<bool> IsApprovedAsync(string repositoryRoot, string sha256, CancellationToken ct = default);

    Task ApproveAsync(string repositoryRoot, string sha256, CancellationToken ct = default);

    Task RevokeAsync(string repositoryRoot, CancellationToken ct = default);
}
