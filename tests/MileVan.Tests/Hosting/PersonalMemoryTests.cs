/*
 * Tests personal memory as the host uses it: MileVanMemoryTools over a file store, with an
 * availability switch, turn tracking and a write gate. The tests cover tool calls inside and
 * outside a turn, and capture of explicit remember requests. They also cover suggestions built
 * from inferred facts, and maintenance that merges near-duplicates only after memory changed. The
 * rest covers background capture of finished turns, and DI registration that puts the tools on the
 * catalog and follows the user preference. Each test keeps its data in a temporary profile and
 * works in the scope of the current user.
 */
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting.Memory;
using SydeTor.PersonalMemory;

namespace MileVan.Tests.Hosting;

public sealed class PersonalMemoryTests
{
    /// <summary>
    /// Availability is fixed at construction and ignores the scope, so a test can switch memory
    /// off.
    /// </summary>
    private sealed class Switch(bool on) : IPersonalMemoryAvailability
    {
        public ValueTask<bool> IsEnabledAsync(MemoryScope scope, CancellationToken ct = default) => ValueTask.FromResult(on);
    }

    /// <summary>
    /// Finds the tool with the given id, invokes it, and casts its result to MemoryToolResult.
    /// </summary>
    private static async Task<PersonalMemoryTools.MemoryToolResult> CallAsync(MileVanMemoryTools tools, string id, object input)
        => (PersonalMemoryTools.MemoryToolResult)(await tools.Find(id)!.Invoke(input, default))!;

    [Fact]
    public async Task The_memory_tools_store_and_recall_across_hosts_and_forget_only_when_asked()
    {
        using var profile = new TempProfile();
        var scope = MileVanMemoryScope.ForCurrentUser();
        var turns = new MileVanMemoryTurns(scope);
        var tools = new MileVanMemoryTools(new FilePersonalMemoryStore(profile.Paths), new PersonalMemoryOptions(), new Switch(true), turns, new PersonalMemoryWriteGate());

        // Outside any turn, remember is expected to fail.
        Assert.False((await CallAsync(tools, "memory.remember", new PersonalMemoryTools.RememberInput("I prefer tabs"))).Ok);
        // Begin makes the created turn current until it is disposed. The turn's text asks to note
        // the preference.
        using (turns.Begin(turns.Create("c1", temporary: false, "Please note I prefer tabs", "t1")))
        {
            // Inside the turn, remember succeeds and the fact is stored.
            Assert.True((await CallAsync(tools, "memory.remember", new PersonalMemoryTools.RememberInput("I prefer tabs over spaces"))).Ok);
            // Differences in case, spacing and a final period count as the same fact, so nothing
            // new is stored.
            Assert.Equal("Already remembered.", (await CallAsync(tools, "memory.remember", new PersonalMemoryTools.RememberInput("i prefer  TABS over spaces."))).Message);
            // Forget fails in this turn but succeeds below, in a turn whose text asks to forget.
            Assert.False((await CallAsync(tools, "memory.forget", new PersonalMemoryTools.ChangeInput("m1"))).Ok);
        }

        // A new tools instance over a new store object on the same profile, so recall below has to
        // read what was written to disk.
        var again = new MileVanMemoryTools(new FilePersonalMemoryStore(profile.Paths), new PersonalMemoryOptions(), new Switch(true), turns, new PersonalMemoryWriteGate());
        using (turns.Begin(turns.Create("c2", temporary: false, "forget that I like tabs", "t2")))
        {
            var recalled = await CallAsync(again, "memory.recall", new PersonalMemoryTools.RecallInput("tabs"));
            // The stored text gained a final period. m1 is the id the test expects the first
            // stored fact to get.
            Assert.Equal("I prefer tabs over spaces.", Assert.Single(recalled.Memories).Text);
            Assert.True((await CallAsync(again, "memory.forget", new PersonalMemoryTools.ChangeInput("m1"))).Ok);
            // An empty query returns no memories once the only fact has been forgotten.
            Assert.Empty((await CallAsync(again, "memory.recall", new PersonalMemoryTools.RecallInput(""))).Memories);
        }
    }

    [Fact]
    public async Task Temporary_turns_and_switched_off_memory_learn_nothing_and_forgotten_words_are_not_captured_again()
    {
        using var profile = new TempProfile();
        var scope = MileVanMemoryScope.ForCurrentUser();
        var store = new FilePersonalMemoryStore(profile.Paths);
        // Two services share one store. This one has memory switched on, and the one below has it
        // switched off.
        var service = new MileVanMemoryTools(store, new PersonalMemoryOptions(), new Switch(true), new MileVanMemoryTurns(scope), new PersonalMemoryWriteGate()).Service;
        var off = new MileVanMemoryTools(store, new PersonalMemoryOptions(), new Switch(false), new MileVanMemoryTurns(scope), new PersonalMemoryWriteGate()).Service;

        // The true flag marks the turn as temporary, and a temporary turn captures nothing at all.
        Assert.Empty(await service.CaptureTurnAsync(new MemoryTurnContext(scope, true, "remember that I use vim")));
        // With memory switched off, one candidate is still reported, but it is not captured.
        Assert.False(Assert.Single(await off.CaptureTurnAsync(new MemoryTurnContext(scope, false, "remember that I use vim"))).Captured);

        // Only the remember sentence is kept. Its leading phrase and the instruction after it are
        // dropped, and the fact ends at its period.
        var captured = Assert.Single(await service.CaptureTurnAsync(new MemoryTurnContext(scope, false, "Remember that I use vim in tools/vim.sh. Now fix the bug.")));
        Assert.Equal("I use vim in tools/vim.sh.", captured.Fact!.Text);
        // Forget takes the fact's id and version. A second forget with the same values is expected
        // to report NotFound.
        Assert.True((await service.ForgetAsync(scope, captured.Fact.Id, captured.Fact.Version)).Succeeded);
        Assert.Equal(MemoryEditOutcome.NotFound, (await service.ForgetAsync(scope, captured.Fact.Id, captured.Fact.Version)).Outcome);
        // After the forget, an explicit request with the same words is expected to be captured
        // again.
        Assert.True(Assert.Single(await service.CaptureTurnAsync(new MemoryTurnContext(scope, false, "remember that I use vim in tools/vim.sh"))).Captured);
    }

    [Fact]
    public async Task An_inferred_memory_waits_as_a_suggestion_until_confirmed_and_a_dismissed_one_is_not_suggested_again()
    {
        using var profile = new TempProfile();
        var scope = MileVanMemoryScope.ForCurrentUser();
        var store = new FilePersonalMemoryStore(profile.Paths);
        var now = DateTimeOffset.UtcNow;
        // Seeds three facts: a has an earlier wording in History, while b and c are inferred
        // project facts.
        await store.WriteAsync(scope, PersonalMemoryDocument.Empty with
        {
            Facts =
            [
                new MemoryFact { Id = "a", Text = "I prefer short answers.", History = ["I like short answers."], CreatedAt = now, UpdatedAt = now },
                new MemoryFact { Id = "b", Text = "I work on a billing service.", Kind = "project", Authority = MemoryAuthority.Inferred, CreatedAt = now, UpdatedAt = now },
                new MemoryFact { Id = "c", Text = "I deploy on Fridays.", Kind = "project", Authority = MemoryAuthority.Inferred, CreatedAt = now, UpdatedAt = now },
            ],
        });
        var service = new MileVanMemoryTools(store, new PersonalMemoryOptions(), new Switch(true), new MileVanMemoryTurns(scope), new PersonalMemoryWriteGate()).Service;

        var inventory = await service.GetInventoryAsync(scope);
        // The inferred facts b and c are expected to wait as suggestions, in either order.
        Assert.Equal(["b", "c"], inventory.Suggestions.Select(s => s.Id).Order());
        // The inventory items are expected to be one Active entry and then one Superseded entry,
        // with the first included in the digest.
        Assert.Equal([MemoryItemState.Active, MemoryItemState.Superseded], inventory.Items.Select(i => i.State));
        Assert.True(inventory.Items[0].InDigest);
        // An unconfirmed suggestion stays out of both the digest and recall.
        Assert.DoesNotContain("billing", inventory.Digest.Rendered);
        Assert.Empty(await service.RecallAsync(scope, "billing"));

        // Confirm and dismiss both pass version 1. Confirming b makes it recallable and puts it in
        // the digest.
        Assert.True((await service.ConfirmSuggestionAsync(scope, "b", 1)).Succeeded);
        Assert.True((await service.DismissSuggestionAsync(scope, "c", 1)).Succeeded);
        Assert.Equal("I work on a billing service.", Assert.Single(await service.RecallAsync(scope, "billing")).Text);
        Assert.Contains("billing", (await service.GetInventoryAsync(scope)).Digest.Rendered);
        // c was dismissed and b confirmed, so no suggestion remains.
        Assert.Empty((await service.GetInventoryAsync(scope)).Suggestions);
    }

    [Fact]
    public async Task Maintenance_merges_facts_with_the_same_words_once_memory_changed()
    {
        using var profile = new TempProfile();
        var scope = MileVanMemoryScope.ForCurrentUser();
        var store = new FilePersonalMemoryStore(profile.Paths);
        var now = DateTimeOffset.UtcNow;
        // Revision 2 holds two facts that differ only in case and the final period. b is the newer
        // one and is inferred.
        await store.WriteAsync(scope, PersonalMemoryDocument.Empty with
        {
            Revision = 2,
            Facts =
            [
                new MemoryFact { Id = "a", Text = "I work on MileVan.", CreatedAt = now, UpdatedAt = now },
                new MemoryFact { Id = "b", Text = "i work on milevan", CreatedAt = now.AddMinutes(1), UpdatedAt = now, Authority = MemoryAuthority.Inferred },
            ],
        });
        var services = new ServiceCollection()
            .AddSingleton<IPersonalMemoryStore>(store).AddSingleton(new PersonalMemoryOptions()).AddSingleton<IPersonalMemoryAvailability>(new Switch(true))
            .AddSwarmPersonalMemory().BuildServiceProvider();
        // Maintenance resolves its services through the scope factory, the same way the service
        // registrations are used elsewhere.
        var maintenance = new MileVanMemoryMaintenance(services.GetRequiredService<IServiceScopeFactory>(), new MileVanMemoryTurns(scope), new PersonalMemoryOptions(), new MileVanDreamingOptions());

        // One report for the single scope. The inferred duplicate b is superseded and only a
        // remains in the store.
        var report = Assert.Single(await maintenance.RunOnceAsync(default));
        Assert.Equal(1, report.Superseded);
        Assert.Equal("a", Assert.Single((await store.ReadAsync(scope)).Facts).Id);
        // Nothing changed since the last run, so the second run reports that it skipped.
        Assert.True(Assert.Single(await maintenance.RunOnceAsync(default)).Skipped);
    }

    [Fact]
    public async Task A_finished_turn_is_learned_in_the_background_and_marks_memory_for_maintenance()
    {
        using var profile = new TempProfile();
        var scope = MileVanMemoryScope.ForCurrentUser();
        var store = new FilePersonalMemoryStore(profile.Paths);
        var services = new ServiceCollection()
            .AddSingleton<IPersonalMemoryStore>(store).AddSingleton(new PersonalMemoryOptions()).AddSingleton<IPersonalMemoryAvailability>(new Switch(true))
            .AddSwarmPersonalMemory().BuildServiceProvider();
        var turns = new MileVanMemoryTurns(scope);
        // Capture resolves its services through the scope factory, and disposing it ends the
        // background work.
        using var capture = new MileVanMemoryCapture(services.GetRequiredService<IServiceScopeFactory>(), turns);

        // The temporary turn is expected to be ignored, so only the second turn stores a fact.
        await capture.Schedule(turns.Create("c1", temporary: true, "remember that I deploy on Fridays", "t1"));
        await capture.Schedule(turns.Create("c1", temporary: false, "remember that I deploy on Fridays", "t2"));
        // DrainAsync waits for the scheduled capture work to finish before the store is read.
        await capture.DrainAsync();

        Assert.Equal("I deploy on Fridays.", Assert.Single((await store.ReadAsync(scope)).Facts).Text);
        // Storing the fact is expected to raise DirtyGeneration to 1, which marks memory for
        // maintenance.
        Assert.Equal(1, turns.DirtyGeneration);
    }

    [Fact]
    public async Task The_registration_puts_the_memory_and_repository_memory_tools_on_the_catalog_and_follows_the_preference()
    {
        using var profile = new TempProfile();
        var preferences = new MileVan.Hosting.AppPreferencesStore(profile.Paths);
        // The catalog and the preferences store are registered before AddMileVanPersonalMemory so
        // that it can resolve them.
        var services = new ServiceCollection().AddLogging().AddSingleton(preferences)
            .AddSingleton<SydeTor.Agent.Abstractions.ICapabilityCatalog, SydeTor.Agent.Catalog.CapabilityCatalog>()
            .AddMileVanPersonalMemory(profile.Paths, null).BuildServiceProvider();

        // Only the registration hosted service is started, and it is expected to put both sets of
        // tools on the catalog.
        await services.GetServices<Microsoft.Extensions.Hosting.IHostedService>().OfType<MileVanMemoryToolRegistration>().Single().StartAsync(default);
        var ids = services.GetRequiredService<SydeTor.Agent.Abstractions.ICapabilityCatalog>().All().Select(t => t.ToolId).ToList();
        Assert.Contains("memory.remember", ids);
        Assert.Contains("repo_memory.propose", ids);

        var availability = services.GetRequiredService<IPersonalMemoryAvailability>();
        Assert.True(await availability.IsEnabledAsync(MileVanMemoryScope.ForCurrentUser()));
        // Turning the preference off takes effect on the next availability check without
        // rebuilding the services.
        preferences.Update(p => p.PersonalMemoryEnabled = false);
        Assert.False(await availability.IsEnabledAsync(MileVanMemoryScope.ForCurrentUser()));
    }
}
