/*
 * Checks that the registrar adds the coding tools from a service provider to the capability
 * catalog, and that they work inside a temp git repository. Edit, grep, status, commit and log
 * work in turn, and a path outside the root is refused. A second test shows plan tools are absent
 * without a plan store. When built directly, they bind to the current turn's conversation and
 * reject bad input. A dictionary-backed store stands in for plan persistence.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Planning;
using SydeTor.Coding.Tools;
using SydeTor.Missions;

namespace MileVan.Tests.Coding;

public sealed class CodingToolRegistrarTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("coding-tools-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Registers the catalog, turn accessor, a sandbox resolver rooted at the temp directory, and
    /// each tool class as a singleton. No plan store is registered, which the second test relies
    /// on.
    /// </summary>
    private ServiceProvider Services()
    {
        var services = new ServiceCollection();
        services.AddOptions<CodingOptions>().Configure(o => o.RepositoryRoot = _root);
        services.AddSingleton<ICapabilityCatalog, CapabilityCatalog>();
        services.AddSingleton<ICurrentTurnContextAccessor, AsyncLocalCurrentTurnContextAccessor>();
        services.AddSingleton<ISandboxPathResolver>(_ => new SandboxPathResolver(_root));
        services.AddSingleton(_ => new CredentialsListTool(null!));
        foreach (var tool in new[] { typeof(EditFileTool), typeof(GrepTool), typeof(GlobTool), typeof(GitStatusTool), typeof(GitDiffTool),
                     typeof(GitCommitTool), typeof(GitLogTool), typeof(HarnessDeclineTool),
                     typeof(NotebookReadTool), typeof(NotebookEditTool) })
            services.AddSingleton(tool);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Finds the tool by id and invokes it. Single throws if the id is missing or appears twice.
    /// </summary>
    private static Task<object?> Call(ICapabilityCatalog catalog, string id, object input) =>
        catalog.All().Single(t => t.ToolId == id).Invoke(input, CancellationToken.None);

    [Fact]
    public async Task Registered_tools_edit_search_and_commit_in_the_workspace()
    {
        // The tools need a repository with a main branch and an identity so commit can succeed.
        await AgentWorktrees.GitAsync(_root, CancellationToken.None, "init", "-q", "-b", "main");
        await AgentWorktrees.GitAsync(_root, CancellationToken.None, "config", "user.email", "t@example.com");
        await AgentWorktrees.GitAsync(_root, CancellationToken.None, "config", "user.name", "T");
        using var provider = Services();
        CodingToolRegistrar.RegisterAll(provider);
        var catalog = provider.GetRequiredService<ICapabilityCatalog>();
        // Every id in CodingToolIds must be in the catalog, and shell.exec must be there too.
        Assert.Subset(catalog.All().Select(t => t.ToolId).ToHashSet(), CodingToolRegistrar.CodingToolIds.ToHashSet());
        Assert.Contains(catalog.All(), t => t.ToolId == "shell.exec");

        // Empty old text on a missing file creates it. The next call replaces beta, giving
        // "alpha\ngamma\n".
        await Call(catalog, "code.edit_file", new EditFileTool.Input("src/a.txt", "", "alpha\nbeta\n"));
        await Call(catalog, "code.edit_file", new EditFileTool.Input("src/a.txt", "beta", "gamma"));
        // The pattern is a regular expression. gam+a matches only "gamma", on the file's second
        // line.
        var found = (GrepTool.Output)(await Call(catalog, "code.grep", new GrepTool.Input("gam+a")))!;
        Assert.Equal(new GrepTool.Match("src/a.txt", 2, "gamma"), Assert.Single(found.Matches));
        var status = (GitStatusTool.Output)(await Call(catalog, "git.status", new GitStatusTool.Input()))!;
        // The new file is untracked, so status reports it as "??".
        Assert.Equal(("src/a.txt", "??"), (status.Entries.Single().Path, status.Entries.Single().Status));

        // This is the repository's first commit, so the log holds exactly one entry.
        await Call(catalog, "git.commit", new GitCommitTool.Input("Add a"));
        var log = (GitLogTool.Output)(await Call(catalog, "git.log", new GitLogTool.Input()))!;
        Assert.Equal("Add a", Assert.Single(log.Commits).Subject);
        // "../x.txt" leaves the root, so the edit throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Call(catalog, "code.edit_file", new EditFileTool.Input("../x.txt", "", "no")));
    }

    [Fact]
    public async Task Plan_tools_are_registered_only_with_a_plan_store_and_keep_the_turns_plan()
    {
        using var provider = Services();
        CodingToolRegistrar.RegisterAll(provider);
        // No IConversationPlanStore is registered, so no plan.* tool appears.
        Assert.DoesNotContain(provider.GetRequiredService<ICapabilityCatalog>().All(), t => t.ToolId.StartsWith("plan."));

        var store = new MemoryPlanStore();
        var turns = new AsyncLocalCurrentTurnContextAccessor();
        // The conversation id is read from the turn accessor each time the tool runs, not when the
        // tool is created.
        var tools = PlanTools.Create(store, () => turns.Current?.ConversationId).ToList();
        var update = tools.Single(t => t.ToolId == "plan.update");
        // No turn is current, so the update is not dispatched.
        await Assert.ThrowsAsync<ToolCallNotDispatchedException>(() => update.Invoke(new PlanTools.UpdateInput([]), CancellationToken.None));

        // The context is stored in an AsyncLocal, so it flows into the awaited invoke below.
        turns.Current = new CurrentTurnContext { ConversationId = "conv-1" };
        var plan = (PlanTools.PlanOutput)(await update.Invoke(new PlanTools.UpdateInput(
            [new("Read the code", "completed"), new("Fix the bug", "in_progress")]), CancellationToken.None))!;
        // Current is the in_progress item, and Completed counts the one completed item.
        Assert.Equal(("Fix the bug", 1), (plan.Current, plan.Completed));
        // "done" is not an accepted status, so the update is not dispatched.
        await Assert.ThrowsAsync<ToolCallNotDispatchedException>(() =>
            update.Invoke(new PlanTools.UpdateInput([new("x", "done")]), CancellationToken.None));
    }

    /// <summary>
    /// Returns ConversationPlan.Empty for an unknown conversation. Set replaces the whole plan and
    /// raises Changed with the new value.
    /// </summary>
    private sealed class MemoryPlanStore : IConversationPlanStore
    {
        private readonly Dictionary<string, ConversationPlan> _plans = [];

        public event Action<string, ConversationPlan>? Changed;

        public ValueTask<ConversationPlan> GetAsync(string conversationId, CancellationToken ct = default) =>
            ValueTask.FromResult(_plans.GetValueOrDefault(conversationId) ?? ConversationPlan.Empty);

        public ValueTask<ConversationPlan> SetAsync(string conversationId, IReadOnlyList<PlanItem> items, CancellationToken ct = default)
        {
            // Each set replaces the stored plan and stamps it with the current UTC time.
            var plan = _plans[conversationId] = new ConversationPlan(items, DateTime.UtcNow);
            Changed?.Invoke(conversationId, plan);
            return ValueTask.FromResult(plan);
        }

        public ValueTask DeleteAsync(string conversationId, CancellationToken ct = default)
        {
            _plans.Remove(conversationId);
            return ValueTask.CompletedTask;
        }
    }
}
