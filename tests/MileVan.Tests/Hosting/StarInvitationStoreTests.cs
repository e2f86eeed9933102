/*
 * Checks when the star invitation shows. The state persists through the app preferences store
 * under a temporary root.
 */
using MileVan.Hosting;
using SydeTor.Coding.Engagement;

namespace MileVan.Tests.Hosting;

public sealed class StarInvitationStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "milevan-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Only_a_turn_that_finished_real_work_makes_the_invitation_show_until_dismissed()
    {
        var store = new StarInvitationStore(new AppPreferencesStore(new MileVanDataPaths(_root)));
        var done = new CodingCompletionEvidence { Completed = true, SuccessfulWorkTool = true, JournalSaved = true };

        // A completed turn whose acceptance failed does not make the invitation show.
        await store.RecordAsync(done with { AcceptanceFailed = true });
        Assert.False((await store.ReadAsync()).ShouldShow(busy: false));

        await store.RecordAsync(done);
        var state = await store.ReadAsync();
        Assert.True(state.ShouldShow(busy: false));
        // Even after a qualifying turn, a busy app keeps it hidden. Dismissing hides it
        // afterwards.
        Assert.False(state.ShouldShow(busy: true));

        await store.DismissAsync();
        Assert.False((await store.ReadAsync()).ShouldShow(busy: false));
    }
}
