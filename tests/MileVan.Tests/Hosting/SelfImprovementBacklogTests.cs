/*
 * Resolves the self-improvement backlog from the registered services. It checks option binding,
 * merging by fingerprint and revision-checked updates. The second upsert for a fingerprint runs
 * the merge delegate instead of the factory. A new JSON backlog over the same directory rereads
 * what was stored.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MileVan.Hosting.Improvement;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Tests.Hosting;

public sealed class SelfImprovementBacklogTests
{
    [Fact]
    public async Task The_registered_backlog_merges_repeat_reports_and_refuses_stale_updates()
    {
        using var profile = new TempProfile();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Coding:SelfImprovement:MaxAttemptsPerItem"] = "5" })
            .Build();
        using var services = new ServiceCollection().AddMileVanSelfImprovement(profile.Paths, configuration).BuildServiceProvider();
        // The in-memory configuration value of 5 reaches the bound options.
        Assert.Equal(5, services.GetRequiredService<IOptions<SelfImprovementOptions>>().Value.MaxAttemptsPerItem);
        var backlog = services.GetRequiredService<ISelfImprovementBacklog>();

        // Factory for a new item. Its Fingerprint is blank, yet the reread item carries "fp", so
        // the upsert key is what gets stored.
        SelfImprovementItem Report() => new() { Id = Guid.NewGuid().ToString("N"), Fingerprint = "", Title = "Build breaks" };
        var (first, created) = await backlog.UpsertByFingerprintAsync("fp", Report, i => i with { Occurrences = i.Occurrences + 1 });
        var (again, createdAgain) = await backlog.UpsertByFingerprintAsync("fp", Report, i => i with { Occurrences = i.Occurrences + 1 });
        // The second upsert keeps the first item's Id, reports created as false and leaves
        // Occurrences at 2.
        Assert.Equal((true, false, first.Id, 2), (created, createdAgain, again.Id, again.Occurrences));

        // The merging upsert changed the item after first was returned, so first.Revision is stale
        // and the update is refused.
        await Assert.ThrowsAsync<SelfImprovementConflictException>(
            () => backlog.UpdateAsync(first.Id, i => i with { Note = "stale" }, expectedRevision: first.Revision));
        var reread = new JsonFileSelfImprovementBacklog(profile.Paths.SelfImprovementDirectory);
        Assert.Equal("fp", Assert.Single(await reread.ListAsync()).Fingerprint);
        Assert.True(await reread.DeleteAsync(first.Id));
    }
}
