/*
 * Exercises the on-disk file index cache. A commit names the revision it read and succeeds only
 * when that revision is the current one. A new cache instance over the same profile reads the
 * committed snapshot back, and snapshots with duplicate paths and keys that climb out of the
 * directory are refused.
 */
using MileVan.Hosting;
using SydeTor.Coding.RepositorySearch;

namespace MileVan.Tests.Hosting;

public sealed class RepositoryFileIndexCacheTests
{
    /// <summary>
    /// The snapshot source carries this same key, so a read by Key finds what was committed.
    /// </summary>
    private static readonly string Key = new('a', 64);

    private static RepositoryIndexSnapshot Snapshot(params RepositoryIndexedFile[] files) => new(
        2, Guid.NewGuid().ToString("N"), new RepositoryIndexSource(Key, "/repo"), new string('b', 64), files,
        [new RepositoryExclusionGroup(RepositoryFileExclusion.Binary, 1, ["logo.png"])]);

    [Fact]
    public async Task A_commit_wins_only_against_the_revision_it_read()
    {
        using var profile = new TempProfile();
        var cache = new RepositoryFileIndexCache(profile.Paths);
        Assert.Null(await cache.ReadAsync(Key, default));

        var first = Snapshot(new RepositoryIndexedFile("src/a.cs", new string('c', 64), 10));
        // The cache is empty, so a commit with no expected revision succeeds.
        Assert.True(await cache.TryCommitAsync(first, null!, default));
        var second = Snapshot();
        // A random revision does not match the stored one, so this commit loses. Passing
        // first.Revision then wins.
        Assert.False(await cache.TryCommitAsync(second, Guid.NewGuid().ToString("N"), default));
        Assert.True(await cache.TryCommitAsync(second, first.Revision, default));

        // A separate instance is used so the read shows the snapshot was persisted, not only held
        // in memory.
        var read = await new RepositoryFileIndexCache(profile.Paths).ReadAsync(Key, default);
        Assert.Equal(second.Revision, read!.Revision);
        Assert.Empty(read.Files);
    }

    [Fact]
    public async Task Invalid_snapshots_and_keys_are_refused()
    {
        using var profile = new TempProfile();
        var cache = new RepositoryFileIndexCache(profile.Paths);
        var duplicate = new RepositoryIndexedFile("a.cs", new string('c', 64), 1);

        // Two entries with the same relative path make the snapshot invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.TryCommitAsync(Snapshot(duplicate, duplicate), null!, default));
        await Assert.ThrowsAsync<ArgumentException>(() => cache.ReadAsync("../escape", default));
    }
}
