/*
 * Checks the forge tools that AddSydeTorCodingForge registers. Switching to a newly created branch
 * and pushing puts that branch on the remote, and switching to a missing branch without Create
 * throws. git builds both repositories in a temp root: a work repository with one empty commit,
 * and a bare repository added as origin.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Agents;

namespace MileVan.Tests.Coding;

public sealed class CodingForgeToolsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("forge-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task A_new_branch_is_switched_to_and_pushed_to_origin()
    {
        var work = Directory.CreateDirectory(Path.Combine(_root, "work")).FullName;
        var origin = Directory.CreateDirectory(Path.Combine(_root, "origin.git")).FullName;
        // A bare repository has no working tree, so it can receive pushes.
        await AgentWorktrees.GitAsync(origin, default, "init", "-q", "--bare");
        // The identity settings let the commit succeed, and the empty commit gives main a tip to
        // branch from.
        foreach (var args in new string[][] { ["init", "-q", "-b", "main"], ["config", "user.email", "t@example.com"], ["config", "user.name", "T"],
                     ["commit", "-q", "--allow-empty", "-m", "start"], ["remote", "add", "origin", origin] })
            await AgentWorktrees.GitAsync(work, default, args);
        var services = new ServiceCollection()
            .AddSingleton<ICapabilityCatalog, CapabilityCatalog>()
            .AddSingleton<ICurrentTurnContextAccessor, AsyncLocalCurrentTurnContextAccessor>()
            .AddSydeTorCodingForge(new ConfigurationBuilder().Build());
        // Points the coding options at the work repository, so the tools act there.
        services.AddOptions<CodingOptions>().Configure(o => o.RepositoryRoot = work);
        await using var provider = services.BuildServiceProvider();
        // No host runs here, so the hosted services are started by hand before the catalog is
        // read.
        foreach (var hosted in provider.GetServices<IHostedService>()) await hosted.StartAsync(default);
        var tools = provider.GetRequiredService<ICapabilityCatalog>().All();

        await tools.Single(t => t.ToolId == "git.switch_branch").Invoke(new CodingForgeTools.SwitchBranchInput("feature", Create: true), default);
        // The push input is empty; the assertion below expects the current branch, feature, to
        // reach origin.
        await tools.Single(t => t.ToolId == "git.push").Invoke(new CodingForgeTools.PushInput(), default);

        Assert.Contains("feature", await AgentWorktrees.GitAsync(origin, default, "branch", "--list", "feature"));
        // Without Create, switching to a branch that does not exist throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            tools.Single(t => t.ToolId == "git.switch_branch").Invoke(new CodingForgeTools.SwitchBranchInput("missing"), default));
    }
}
