using MileVan.Hosting.Memory;
using SydeTor.Coding.Memory;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Hosting;

public sealed class MemoryStoresTests
{
    private static ModelResponseObservation Observation(string id, ModelResponseOutcome outcome, string? supersedes = null) => new()
    {
        Id = id, ScopeId = "repo", Provider = "Ollama", Model = "qwen3:8b", TaskFingerprint = new string('a', 64),
        Outcome = outcome, EvidenceKind = "acceptance", ObservedUtc = new DateTime(2026, 1, 1), SupersedesId = supersedes,
    };

    [Fact]
    public async Task Model_responses_append_once_and_a_correction_replaces_its_row_in_the_summary()
    {
        using var profile = new TempProfile();
        var memory = new SqliteModelResponseMemory(profile.Paths);
        Assert.Empty(await memory.ReadAsync("repo"));

        await memory.AppendAsync(Observation("1", ModelResponseOutcome.AnsweredUnverified));
        // Appending the same observation again does nothing, but the same id with a different
        // outcome throws.
        await memory.AppendAsync(Observation("1", ModelResponseOutcome.AnsweredUnverified));
        await Assert.ThrowsAsync<InvalidOperationException>(() => memory.AppendAsync(Observation("1", ModelResponseOutcome.Verified)));
        // A row may be corrected only once; a second correction of "1" is refused.
        await memory.AppendAsync(Observation("2", ModelResponseOutcome.Verified, supersedes: "1"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => memory.AppendAsync(Observation("3", ModelResponseOutcome.Declined, supersedes: "1")));
        // "auto" is refused as a model name.
        await Assert.ThrowsAsync<ArgumentException>(() => memory.AppendAsync(Observation("4", ModelResponseOutcome.Verified) with { Model = "auto" }));

        var rows = await memory.ReadAsync("repo");
        // The correction comes back first, and the summary counts only it: 1 verified, 0
        // unverified.
        Assert.Equal(["2", "1"], rows.Select(r => r.Id));
        var summary = Assert.Single(ModelResponseLearning.Summarize(rows));
        Assert.Equal((1, 0), (summary.Verified, summary.AnsweredUnverified));
    }

    [Fact]
    public async Task An_applied_proposal_lands_in_the_repository_file_once()
    {
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        var store = new FileRepoMemoryProposalStore(profile.Paths);
        var proposal = await store.AddAsync(new RepoMemoryProposal { RepositoryRoot = repo, RelativePath = "AGENTS.md", Entry = "Run tests with make test." });
        // A repository path with a trailing slash still matches the proposal.
        Assert.Single(await store.ListAsync(repo + "/", includeClosed: false));

        // Applying fails while repository memory is disabled; once enabled it succeeds once, and a
        // second apply is refused.
        Assert.False((await RepoMemoryProposals.ApplyAsync(store, proposal.Id, 1, new RepoMemoryOptions())).Ok);
        var options = new RepoMemoryOptions { Enabled = true };
        Assert.True((await RepoMemoryProposals.ApplyAsync(store, proposal.Id, 1, options)).Ok);
        Assert.False((await RepoMemoryProposals.ApplyAsync(store, proposal.Id, 1, options)).Ok);

        // The entry is written once, followed by a newline.
        Assert.Equal("Run tests with make test.\n", File.ReadAllText(Path.Combine(repo, "AGENTS.md")));
        Assert.Empty(await store.ListAsync(repo, includeClosed: false));
        Assert.Equal(RepoMemoryProposalStatus.Applied, Assert.Single(await store.ListAsync(repo, includeClosed: true)).Status);
    }
}
