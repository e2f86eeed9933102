using System.Security.Cryptography;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Agents;

namespace SydeTor.Coding.Routing;

/// <summary>
/// Reads a checkout's source as test evidence names it (branch, commit, checkout identity and a content digest
/// over the commit, the uncommitted changes and the untracked files), to tell whether a test run still describes
/// the checkout, and which paths to watch for changes that would make it stale.
/// </summary>
public static class CodingTestEvidenceSource
{
    /// <summary>
    /// Whether each run in <paramref name="items"/> still describes the checkout at <paramref name="root"/>: a run
    /// with no recorded source is unavailable, and a checkout that cannot be read is unreadable.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, CodingTestFreshness>> CheckFreshnessAsync(
        string root, IReadOnlyList<CodingTestEvidence> items, CancellationToken ct)
    {
        CodingTestSourceSnapshot? current;
        try
        {
            current = await SnapshotAsync(root, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            current = null;
        }
        return items.DistinctBy(item => item.RunId).ToDictionary(item => item.RunId, item =>
            (item.SourceAfter ?? item.Source) is not { } tested ? CodingTestFreshness.Unavailable
            : current is null ? CodingTestFreshness.Unreadable
            : tested == current ? CodingTestFreshness.Fresh
            : CodingTestFreshness.Stale);
    }

    /// <summary>The checkout folder itself and, when it lies outside it, the Git folder's HEAD.</summary>
    public static async Task<IReadOnlyList<CodingTestWatchTarget>> ReadWatchRootsAsync(string root, CancellationToken ct)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException("The checkout folder is missing.");
        var targets = new List<CodingTestWatchTarget> { new(full, true) };
        var (exit, output, _) = await TaskWorktrees.RunAsync(full, ct, null, "rev-parse", "--absolute-git-dir").ConfigureAwait(false);
        if (exit == 0 && TaskWorktrees.Text(output).Trim() is { Length: > 0 } gitDirectory &&
            !gitDirectory.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            targets.Add(new CodingTestWatchTarget(Path.Combine(gitDirectory, "HEAD"), false));
        return targets;
    }

    /// <summary>
    /// The source of the Git checkout at <paramref name="root"/> now. Throws <see cref="InvalidOperationException"/>
    /// when it is no Git checkout.
    /// </summary>
    public static async Task<CodingTestSourceSnapshot> SnapshotAsync(string root, CancellationToken ct)
    {
        var full = Path.GetFullPath(root);
        var (head, revision, _) = await TaskWorktrees.RunAsync(full, ct, null, "rev-parse", "--verify", "--quiet", "HEAD").ConfigureAwait(false);
        var (branch, reference, _) = await TaskWorktrees.RunAsync(full, ct, null, "symbolic-ref", "--quiet", "--short", "HEAD").ConfigureAwait(false);
        var (status, _, error) = await TaskWorktrees.RunAsync(full, ct, null, "rev-parse", "--is-inside-work-tree").ConfigureAwait(false);
        if (status != 0)
            throw new InvalidOperationException(error.Trim() is { Length: > 0 } message ? message : "The checkout is not a Git working tree.");
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        digest.AppendData(revision);
        if (head == 0)
        {
            var diff = await TaskWorktrees.GitAsync(full, ct, "diff", "--binary", "HEAD").ConfigureAwait(false);
            digest.AppendData(System.Text.Encoding.UTF8.GetBytes(diff));
        }
        var (_, untracked, _) = await TaskWorktrees.RunAsync(full, ct, null, "ls-files", "--others", "--exclude-standard", "-z").ConfigureAwait(false);
        foreach (var name in TaskWorktrees.Text(untracked).Split('\0', StringSplitOptions.RemoveEmptyEntries).Order(StringComparer.Ordinal))
        {
            digest.AppendData(System.Text.Encoding.UTF8.GetBytes(name + "\0"));
            var path = Path.Combine(full, name);
            if (File.Exists(path))
                digest.AppendData(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false));
        }
        return new CodingTestSourceSnapshot(
            branch == 0 ? TaskWorktrees.Text(reference).Trim() : null,
            head == 0 ? TaskWorktrees.Text(revision).Trim() : null,
            PhysicalPathIdentity.Resolve(full),
            Convert.ToHexString(digest.GetHashAndReset()));
    }
}
