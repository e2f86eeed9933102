/*
 * Drives the service catalog through its registered tools. After AddMileVanServiceCatalog and the
 * start of the hosted services, the catalog offers tools to add, test, activate, call and roll
 * back named services. The test takes one C# service through its revisions: add revision 1, see
 * calls refused while untested, then test, activate and call it. It then expects refusals for a
 * stale base revision, source that does not compile, activating a revision whose test failed, and
 * a rollback.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MileVan.Hosting.Services;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Missions;
using SydeTor.Services.AgentTools;

namespace MileVan.Tests.Hosting;

public class MileVanServiceCatalogTests
{
    /// <summary>
    /// Sandbox resolver rooted at the profile directory. Each path is combined with the root and
    /// normalised by Path.GetFullPath.
    /// </summary>
    private sealed class Sandbox(string root) : ISandboxPathResolver
    {
        public string Root => root;
        public string Resolve(string path) => Path.GetFullPath(Path.Combine(root, path));
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public async Task A_csharp_service_is_saved_tested_activated_called_and_rolled_back()
    {
        using var profile = new TempProfile();
        Directory.CreateDirectory(profile.Paths.RootDirectory);
        var services = new ServiceCollection()
            .AddSingleton<ICapabilityCatalog, CapabilityCatalog>()
            .AddSingleton<ISandboxPathResolver>(new Sandbox(profile.Paths.RootDirectory));
        services.AddMileVanServiceCatalog(profile.Paths);
        await using var provider = services.BuildServiceProvider();
        // The catalog is read only after every hosted service has started, which is when the tools
        // are expected to be registered.
        foreach (var hosted in provider.GetServices<IHostedService>()) await hosted.StartAsync(default);
        var tools = provider.GetRequiredService<ICapabilityCatalog>().All().ToDictionary(t => t.ToolId);
        // Calling a service is expected to be marked as having external side effects.
        Assert.Equal(ToolSideEffect.External, tools["catalog.call_service"].SideEffect);

        // The source is a C# body that reads the JSON input through Input and returns n doubled.
        // It becomes revision 1.
        await tools["catalog.add_service"].Invoke(new ServiceCatalogTools.AddInput("double", "csharp", "Doubles n.",
            Json("""{"source":"return Input.GetProperty(\"n\").GetInt32() * 2;"}""")), default);
        // Not tested yet: calling is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools["catalog.call_service"].Invoke(new ServiceCatalogTools.CallInput("double", Json("""{"n":2}""")), default));
        // Revision 1 is tested with n = 4 against the expected 8. Since 4 * 2 = 8, it passes.
        var test = (ServiceCatalogTools.TestOutput)(await tools["catalog.test_service"].Invoke(new ServiceCatalogTools.TestInput("double", 1, Json("""{"n":4}"""), Json("8")), default))!;
        Assert.True(test.Passed);
        await tools["catalog.activate_service"].Invoke(new ServiceRevisionTools.RevisionInput("double", 1), default);
        // After activation the call returns the result as text: 21 * 2 = 42.
        Assert.Equal("42", await tools["catalog.call_service"].Invoke(new ServiceCatalogTools.CallInput("double", Json("""{"n":21}""")), default));

        // BaseRevision 0 is behind the current revision 1, so the add is refused as stale.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools["catalog.add_service"].Invoke(new ServiceCatalogTools.AddInput("double", "csharp", "stale",
            Json("""{"source":"return 0;"}"""), BaseRevision: 0), default));
        // nope is not defined, so the source fails to compile and the add is rejected with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => tools["catalog.add_service"].Invoke(new ServiceCatalogTools.AddInput("broken", "csharp", "x",
            Json("""{"source":"return nope;"}""")), default));
        // Based on revision 1, this add creates revision 2, whose body multiplies by 3.
        await tools["catalog.add_service"].Invoke(new ServiceCatalogTools.AddInput("double", "csharp", "Triples by mistake.",
            Json("""{"source":"return Input.GetProperty(\"n\").GetInt32() * 3;"}"""), BaseRevision: 1), default);
        // 4 * 3 = 12, not the expected 8, so revision 2 fails its test.
        Assert.False(((ServiceCatalogTools.TestOutput)(await tools["catalog.test_service"].Invoke(new ServiceCatalogTools.TestInput("double", 2, Json("""{"n":4}"""), Json("8")), default))!).Passed);
        // Revision 2 failed its test, so activating it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools["catalog.activate_service"].Invoke(new ServiceRevisionTools.RevisionInput("double", 2), default));
        // The rollback is refused while revision 1 is the only revision ever activated.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools["catalog.rollback_service"].Invoke(new ServiceRevisionTools.NameInput("double"), default));
    }
}
