/*
 * Stores hook approvals by forwarding every call to one RepositoryApprovalFile at
 * hook-approvals.json under the data root, so checks, lookups, approvals and revocations all share
 * that file.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SydeTor.Coding.Extensions;

namespace MileVan.Hosting.Extensions;

/// <summary>Hook approval file in the per-user data folder (Gate 0). Absolute paths at rest; no secrets stored.</summary>
public sealed class FileCodingHookApprovalStore : ICodingHookApprovalStore
{
    public const string FileName = "hook-approvals.json";

    private readonly RepositoryApprovalFile _file;

    public FileCodingHookApprovalStore(MileVanDataPaths paths)
        => _file = new RepositoryApprovalFile(System.IO.Path.Combine(paths.RootDirectory, FileName));

    public string Path => _file.Path;

    /// <summary>
    /// True only when the stored digest for the normalized root matches, ignoring case; a missing
    /// or damaged file counts as unapproved.
    /// </summary>
    public Task<bool> IsApprovedAsync(string repositoryRoot, string sha256, CancellationToken ct = default)
        => _file.IsApprovedAsync(repositoryRoot, sha256, ct);

    public Task<RepositoryApprovalFile.Approval?> GetAsync(string repositoryRoot, CancellationToken ct = default)
        => _file.GetAsync(repositoryRoot, ct);

    /// <summary>
    /// Replaces any earlier record for the root; a digest not 64 characters long throws before
    /// writing.
    /// </summary>
    public Task ApproveAsync(string repositoryRoot, string sha256, CancellationToken ct = default)
        => _file.ApproveAsync(repositoryRoot, sha256, ct);

    public Task RevokeAsync(string repositoryRoot, CancellationToken ct = default)
        => _file.RevokeAsync(repositoryRoot, ct);
}
