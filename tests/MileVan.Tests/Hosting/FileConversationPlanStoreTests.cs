using MileVan.Hosting;
using SydeTor.Coding.Planning;

namespace MileVan.Tests.Hosting;

public sealed class FileConversationPlanStoreTests
{
    [Fact]
    public async Task A_plan_is_normalized_saved_and_read_back_by_a_new_store()
    {
        using var profile = new TempProfile();
        var store = new FileConversationPlanStore(profile.Paths);
        string? changed = null;
        store.Changed += (id, _) => changed = id;

        // Items are trimmed, blank items dropped, and Changed fires with the conversation id.
        await store.SetAsync("task-1", [new PlanItem("  write test ", PlanItemStatus.Completed), new PlanItem(" ", PlanItemStatus.Pending), new PlanItem("land", PlanItemStatus.InProgress)]);
        // A second store reads what the first wrote to disk.
        var plan = await new FileConversationPlanStore(profile.Paths).GetAsync("task-1");

        Assert.Equal("task-1", changed);
        Assert.Equal(["write test", "land"], plan.Items.Select(i => i.Content));
        // Two items survive, one completed, and Current is the item in progress.
        Assert.Equal((2, 1, "land"), (plan.Total, plan.CompletedCount, plan.Current?.Content));
    }

    [Fact]
    public async Task An_unreadable_plan_reads_as_empty_and_an_invalid_id_is_refused()
    {
        using var profile = new TempProfile();
        var store = new FileConversationPlanStore(profile.Paths);
        Directory.CreateDirectory(Path.GetDirectoryName(store.PathFor("task-1"))!);
        File.WriteAllText(store.PathFor("task-1"), "not json");

        // An unparseable file reads as the shared Empty plan rather than throwing.
        Assert.Same(ConversationPlan.Empty, await store.GetAsync("task-1"));
        // An id that would leave the plans folder is refused.
        Assert.Throws<ArgumentException>(() => store.PathFor("../escape"));
    }
}
