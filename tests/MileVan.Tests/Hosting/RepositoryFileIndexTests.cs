/*
 * Builds a small git checkout and drives the repository file index through refresh, fuzzy and
 * exact path search, open validation and staleness detection. A search before RefreshAsync reports
 * NotIndexed. After the refresh it reports the branch and the indexed count. Once an indexed
 * file's content changes, search reports Stale with no matches, and opening the earlier match
 * throws.
 */
using MileVan.Hosting;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.RepositorySearch;

namespace MileVan.Tests.Hosting;

public sealed class RepositoryFileIndexTests
{
    /// <summary>
    /// Validation callback that completes at once, so every check it guards passes.
    /// </summary>
    private static Task Valid(CancellationToken _) => Task.CompletedTask;

    [Fact]
    public async Task A_checkout_is_indexed_searched_by_path_and_a_changed_file_is_not_opened()
    {
        using var profile = new TempProfile();
        var repo = Path.Combine(profile.Paths.RootDirectory, "repo");
        Directory.CreateDirectory(Path.Combine(repo, "src"));
        await AgentWorktrees.GitAsync(repo, CancellationToken.None, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(repo, ".gitignore"), "secret.txt\n");
        File.WriteAllText(Path.Combine(repo, "src", "OrderService.cs"), "class OrderService {}\n");
        File.WriteAllText(Path.Combine(repo, "src", "Readme.md"), "orders\n");
        // secret.txt is listed in .gitignore and logo.png holds non-text bytes. These give the
        // Ignored and Binary exclusions asserted below.
        File.WriteAllText(Path.Combine(repo, "secret.txt"), "ignored\n");
        File.WriteAllBytes(Path.Combine(repo, "logo.png"), [0x89, 0x50, 0, 1]);
        var cache = new RepositoryFileIndexCache(profile.Paths);
        var index = new RepositoryFileIndex(cache, cache.Root);
        var workspace = new CodingWorkspace { RepositoryRoot = repo };

        var before = await index.SearchAsync(workspace, "ordsvc", RepositoryFileMatch.Fuzzy, Valid, default);
        await index.RefreshAsync(workspace, Valid, default);
        // "ordsvc" matches src/OrderService.cs as a fuzzy subsequence (o-r-d from Order, s-v-c
        // from Service) but matches no path exactly.
        var fuzzy = await index.SearchAsync(workspace, "ordsvc", RepositoryFileMatch.Fuzzy, Valid, default);
        var exact = await index.SearchAsync(workspace, "ordsvc", RepositoryFileMatch.Exact, Valid, default);

        Assert.Equal(RepositoryIndexState.NotIndexed, before.State);
        // Five files were written and two excluded, leaving .gitignore, src/OrderService.cs and
        // src/Readme.md as the 3 indexed. The branch name comes from init -b main.
        Assert.Equal((RepositoryIndexState.Current, 3, "refs/heads/main"), (fuzzy.State, fuzzy.IndexedCount, fuzzy.Source.Branch));
        Assert.Equal(["src/OrderService.cs"], fuzzy.Matches.Select(m => m.RelativePath));
        Assert.Empty(exact.Matches);
        Assert.Equal([RepositoryFileExclusion.Ignored, RepositoryFileExclusion.Binary], fuzzy.Exclusions.Select(e => e.Reason).Order());
        var path = await index.ValidateOpenAsync(workspace, fuzzy.Source, fuzzy.Matches[0], Valid, default);
        Assert.EndsWith(Path.Combine("src", "OrderService.cs"), path);

        // The edit changes the file's content after indexing, which is what turns the next search
        // stale.
        File.WriteAllText(Path.Combine(repo, "src", "OrderService.cs"), "class OrderService { int changed; }\n");
        var stale = await index.SearchAsync(workspace, "OrderService", RepositoryFileMatch.Exact, Valid, default);
        Assert.Equal((RepositoryIndexState.Stale, 0), (stale.State, stale.Matches.Count));
        await Assert.ThrowsAsync<InvalidOperationException>(() => index.ValidateOpenAsync(workspace, fuzzy.Source, fuzzy.Matches[0], Valid, default));
    }
}
