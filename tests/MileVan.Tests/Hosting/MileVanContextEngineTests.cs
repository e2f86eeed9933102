using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MileVan.Hosting;
using MileVan.Hosting.Context;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Coding;
using SydeTor.Coding.Context;

namespace MileVan.Tests.Hosting;

public class MileVanContextEngineTests
{
    [Fact]
    public async Task The_search_tool_finds_the_workspace_markdown_until_the_preference_turns_it_off()
    {
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        await File.WriteAllTextAsync(Path.Combine(repo, "README.md"), "# Intro\nHello.\n# Deploying\nRun the deploy script from the tools folder.\n");
        var services = new ServiceCollection()
            .AddSingleton(new AppPreferencesStore(profile.Paths))
            .AddSingleton<ICapabilityCatalog, CapabilityCatalog>()
            .AddSingleton<ActiveCodingWorkspaces>()
            .Configure<CodingOptions>(o => o.RepositoryRoot = repo);
        services.AddMileVanContextEngine();
        await using var provider = services.BuildServiceProvider();
        foreach (var hosted in provider.GetServices<IHostedService>()) await hosted.StartAsync(default);

        var tool = provider.GetRequiredService<ICapabilityCatalog>().All().Single(t => t.ToolId == CodingContextTools.SearchToolId);
        var found = (CodingContextTools.SearchOutput)(await tool.Invoke(new CodingContextTools.SearchInput("how is deploying done"), default))!;
        Assert.Null(found.Error);
        Assert.Equal(1, found.Items);
        Assert.Contains("Run the deploy script", found.Context);
        Assert.Contains("README.md", found.Context);

        provider.GetRequiredService<AppPreferencesStore>().Update(p => p.ContextEngineEnabled = false);
        var off = (CodingContextTools.SearchOutput)(await tool.Invoke(new CodingContextTools.SearchInput("deploying"), default))!;
        Assert.Equal("The context engine is turned off.", off.Error);
    }

    [Fact]
    public async Task Revalidation_drops_a_source_whose_file_changed()
    {
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(profile.Paths.RootDirectory).FullName;
        var notes = Path.Combine(repo, "notes.md");
        await File.WriteAllTextAsync(notes, "# Cache\nThe cache lives in var/cache.\n");
        var options = new CodingContextEngineOptions();
        var pack = await new CodingContextPackEngine().BuildAsync(repo, "cache", options);
        var service = new CodingContextSourceRevalidationService(options.MaxMarkdownFileBytes);

        Assert.Equal("validated", (await service.RevalidateAsync(pack)).Coverage.SourceValidation);
        await File.WriteAllTextAsync(notes, "# Cache\nThe cache moved.\n");
        var changed = await service.RevalidateAsync(pack);
        Assert.Equal("changed", changed.Coverage.SourceValidation);
        Assert.Empty(changed.Sources);
        Assert.Empty(changed.Items);
    }
}
