using SydeTor.Coding.Permissions;

namespace MileVan.Hosting.Extensions;

/// <summary>Durable approval store for repository settings posture. The record is the exact path plus SHA-256 of the repository's tracked settings; absence of approval means the repository posture is advisory-only. Not a secret store.</summary>
public sealed class FileCodingRepositorySettingsApprovalStore : ICodingRepositorySettingsApprovalStore
{
    /// <summary>
    /// A file distinct from the hook approvals, so the two kinds of approval are granted and
    /// revoked independently.
    /// </summary>
    public const string FileName = "repo-settings-approvals.json";

    private readonly RepositoryApprovalFile _file;

    /// <summary>
    /// All reads and writes go through RepositoryApprovalFile, so this store has the same
    /// fail-closed reading and atomic saving as hook approvals.
    /// </summary>
    public FileCodingRepositorySettingsApprovalStore(MileVanDataPaths paths)
        => _file = new RepositoryApprovalFile(System.IO.Path.Combine(paths.RootDirectory, FileName));

    public string Path => _file.Path;

    public Task<bool> IsApprovedAsync(string repositoryRoot, string sha256, CancellationToken ct = default)
        => _file.IsApprovedAsync(repositoryRoot, sha256, ct);

    public Task<RepositoryApprovalFile.Approval?> GetAsync(string repositoryRoot, CancellationToken ct = default)
        => _file.GetAsync(repositoryRoot, ct);

    public Task ApproveAsync(string repositoryRoot, string sha256, CancellationToken ct = default)
        => _file.ApproveAsync(repositoryRoot, sha256, ct);

    public Task RevokeAsync(string repositoryRoot, CancellationToken ct = default)
        => _file.RevokeAsync(repositoryRoot, ct);
}
