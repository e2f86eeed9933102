/*
 * Checks the decision settings store. A save raises the revision, a copy read before that save is
 * refused, and enabled settings with only one candidate are rejected.
 */
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting.Decisions;

namespace MileVan.Tests.Hosting;

public sealed class DecisionSettingsStoreTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder under the temp path, and Dispose deletes it with everything
    /// inside.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "milevan-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Save_bumps_the_revision_and_refuses_a_stale_copy()
    {
        var store = new DecisionSettingsStore(new MileVanDataPaths(_root));
        var loaded = await store.ReadAsync();
        var candidates = new[]
        {
            new ModelDecisionCandidate("a", "local", "qwen", "cheap"),
            new ModelDecisionCandidate("b", "claude", "sonnet", "hard work"),
        };
        await store.SaveAsync(loaded with { Enabled = true, Candidates = candidates });

        var saved = await store.ReadAsync();
        // The first save to an empty store gives revision 1.
        Assert.Equal(1, saved.Revision);
        Assert.Equal("sonnet", saved.Candidates[1].Model);
        // loaded still carries the older revision, so saving it again is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(loaded));
    }

    [Fact]
    public async Task Enabled_settings_need_two_distinct_candidates()
    {
        var store = new DecisionSettingsStore(new MileVanDataPaths(_root));
        var one = new[] { new ModelDecisionCandidate("a", "local", "qwen", "cheap") };
        // Enabled with one candidate is refused. The same single candidate is accepted when
        // disabled.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(new() { Enabled = true, Candidates = one }));
        await store.SaveAsync(new() { Enabled = false, Candidates = one });
    }
}
