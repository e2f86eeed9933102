using MileVan.Hosting;
using MileVan.Tests.Hosting;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Services;

namespace MileVan.Tests.LlmRouting;

public sealed class LlmRouterBudgetTests
{
    /// <summary>A model priced 2/10 USD per million tokens with a 1,000-token context: a request may cost up to 0.01 USD.</summary>
    private sealed class Priced : ILlmProvider, ILlmModelCatalogProvider
    {
        public string ProviderName => "Priced";
        public Task<(bool Success, string Message)> TestConnectivityAsync() => Task.FromResult((true, ""));
        public Task<List<string>> GetAvailableModelsAsync() => Task.FromResult(new List<string> { "m" });
        public bool SupportsVision(string model) => false;
        public Task<ChatToolUseResponse> ChatWithToolsAsync(ChatToolUseRequest request, CancellationToken ct = default) =>
            Task.FromResult(new ChatToolUseResponse { Text = "ok", Model = "m", InputTokens = 100, OutputTokens = 50 });
        public Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken ct = default) => Task.FromResult(new LlmModelCatalog(["m"], "test")
        {
            Details = [new LlmCatalogModel("m") { ContextTokens = 1_000, InputPricePerMillionUsd = 2, OutputPricePerMillionUsd = 10 }],
        });
    }

    /// <summary>Each request of a capped task is admitted at its ceiling and committed at what it reported; one the rest of the cap cannot cover is held.</summary>
    [Fact]
    public async Task A_capped_tasks_requests_are_committed_at_their_reported_cost_until_the_cap_cannot_cover_the_next()
    {
        using var profile = new TempProfile();
        var catalog = new WorkspaceSessionCatalog(profile.Paths);
        await catalog.EnsureAsync("task", profile.Paths.RootDirectory);
        var budget = await catalog.ReadBudgetAsync("task");
        // A cap of 0.0105 USD admits the first 0.01 USD ceiling but leaves too little for a second
        // one.
        await catalog.SetBudgetAsync("task", budget.RootTaskId, budget.Revision, 0.0105m);
        var router = new LlmRouter(new LlmProviderRegistry([new Priced()]));
        var request = new ChatToolUseRequest { Options = new LlmRouterOptions { OverrideProvider = "Priced", OverrideModel = "m" }, Messages = [] };
        // Router calls inside this scope are charged to this task's ledger.
        using (TaskModelBudgetScope.Enter(catalog, "task"))
        {
            await router.ChatWithToolsAsync("test", request);
            budget = await catalog.ReadBudgetAsync("task");
            // The reported 100 input and 50 output tokens cost 100 × 2 / 1e6 + 50 × 10 / 1e6 =
            // 0.0007 USD. The rest of the 0.01 hold is released, so nothing stays held.
            Assert.Equal((0.0007m, 0m), (budget.CommittedUsd, budget.HeldUsd));
            // 0.0105 − 0.0007 = 0.0098 remains, which is below the 0.01 ceiling, so the second
            // request is refused before it is sent.
            var held = await Assert.ThrowsAsync<MissionBudgetExceededException>(() => router.ChatWithToolsAsync("test", request));
            Assert.Equal("Held: a Priced/m request may cost up to 0.01 USD and 0.0098 USD remains of this task's 0.0105 USD cap.", held.Message);
        }
    }

    /// <summary>A child's request is charged to its root's ledger, so the child stays while that charge is held.</summary>
    [Fact]
    public async Task A_child_task_is_not_deleted_while_its_roots_capped_ledger_holds_its_charge()
    {
        using var profile = new TempProfile();
        var catalog = new WorkspaceSessionCatalog(profile.Paths);
        await catalog.EnsureAsync("task", profile.Paths.RootDirectory);
        var budget = await catalog.ReadBudgetAsync("task");
        await catalog.SetBudgetAsync("task", budget.RootTaskId, budget.Revision, 1m);
        var child = await catalog.CreateAsync(profile.Paths.RootDirectory, parentSessionId: "task");
        // The charge is admitted for the child but held on the root's capped ledger.
        var charge = (await catalog.AdmitChargeAsync(child.Id, Guid.NewGuid(), new TaskModelQuote("Priced", "m", 0.01m, "test"), default))!;

        // Deleting the child while its charge is still held must fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.DeleteAsync(child.Id));
        await catalog.ReleaseUnspentAsync(charge, default);
        // Once the unspent charge is released, the same delete goes through.
        await catalog.DeleteAsync(child.Id);
        Assert.Null(await catalog.GetAsync(child.Id));
    }
}
