/*
 * Registers a SQLite-backed store for agent-written services, an HTTP client and a sandbox-backed
 * file workspace, then appends authoring guidance to the coding instructions. At host start, a
 * hosted service initialises the service catalog in a fresh scope and registers each catalog and
 * revision tool with the capability catalog. Each registered tool rebuilds its descriptors in a
 * new scope for every call, so scoped dependencies last only one invocation. Calls are allowed
 * only once the active revision has passed a test, and additions only for C# or HTTP kinds.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Coding;
using SydeTor.Missions;
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Services.AgentTools;
using SydeTor.Services.Http;
using SydeTor.Services.Sqlite;

namespace MileVan.Hosting.Services;

/// <summary>Wires persistent, versioned agent-authored services into Lanverel Code.</summary>
public static class MileVanServiceCatalog
{
    public const string Guidance =
        "You can write and save reusable tools. Search catalog.search_services first. If none fits, author a parameterized C# service with catalog.add_service (kind=csharp, config field source), then verify it with catalog.test_service using synthetic arguments and an expected result. Saved services persist across sessions and repositories in this Lanverel Code data profile. Reuse them with catalog.call_service without regenerating code. Use Input, Web, Files, Progress and Cancellation; credentials are vault references, never embedded values. On changed preconditions or failure, inspect, revise, test and activate a new revision; catalog.rollback_service restores a tested version. Every call still needs the current task's authority; never replay an uncertain external action. A failed tool call is evidence: read its error and schema, make a bounded correction, then switch tools or allow a lane handoff instead of repeating guesses.";

    public static void AddMileVanServiceCatalog(this IServiceCollection services, MileVanDataPaths paths)
    {
        // TryAdd keeps any store registered earlier. Otherwise the database sits in the profile
        // root as services.db, so saved services follow the data profile rather than a repository.
        services.TryAddSingleton<IServiceStore>(_ => new SqliteServiceStore(new()
        {
            DatabasePath = Path.Combine(paths.RootDirectory, "services.db"),
            RequireReadBaseline = true
        }));
        services.TryAddSingleton<IServiceHttpClient>(sp => new DefaultServiceHttpClient(sp.GetRequiredService<IHttpClientFactory>()));
        services.TryAddSingleton<IServiceFileWorkspace, Workspace>();
        services.AddSydeTorServices();
        services.AddHostedService<Registration>();
        // Joins the existing instructions and Guidance with a newline and drops blank parts. For
        // example, empty existing instructions yield just Guidance, with no leading newline.
        services.PostConfigure<CodingOptions>(o => o.AdditionalInstructions = string.Join(Environment.NewLine, new[] { o.AdditionalInstructions, Guidance }.Where(s => !string.IsNullOrWhiteSpace(s))));
    }

    /// <summary>
    /// Adapts the sandbox path resolver to the workspace interface and passes root and resolution
    /// straight through.
    /// </summary>
    private sealed class Workspace(ISandboxPathResolver paths) : IServiceFileWorkspace
    {
        public string Root => paths.Root;
        public string Resolve(string path) => paths.Resolve(path);
    }

    private sealed class Registration(IServiceProvider services, ICapabilityCatalog capabilities) : IHostedService
    {
        public async Task StartAsync(CancellationToken ct)
        {
            using var scope = services.CreateScope();
            // The catalog must finish initialising before its tools are registered and can be
            // invoked.
            await scope.ServiceProvider.GetRequiredService<IServiceCatalog>().InitializeAsync(ct);
            foreach (var descriptor in Descriptors(scope.ServiceProvider))
            {
                var id = descriptor.ToolId;
                // catalog.call_service is tagged External whatever its descriptor says. The
                // wrapper rebuilds descriptors in a new scope and picks this id with Single, so a
                // missing or duplicate id throws at call time.
                capabilities.Register(descriptor with
                {
                    SideEffect = id == "catalog.call_service" ? SydeTor.Agent.Catalog.ToolSideEffect.External : descriptor.SideEffect,
                    Invoke = async (input, cancellation) => { using var callScope = services.CreateScope(); return await Descriptors(callScope.ServiceProvider).Single(t => t.ToolId == id).Invoke(input, cancellation); }
                });
            }
        }

        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

        private static IEnumerable<SydeTor.Agent.Catalog.ToolDescriptor> Descriptors(IServiceProvider sp)
        {
            var catalog = sp.GetRequiredService<IServiceCatalog>();
            // A call is allowed (null) only when the revision whose Version equals ActiveRevision
            // has TestPassed true. A missing revision is refused, and two revisions with that
            // version make SingleOrDefault throw.
            return ServiceCatalogTools.Build(catalog, null, null, new()
            {
                AuthorizeCallAsync = (service, _) => ValueTask.FromResult(service.Revisions.SingleOrDefault(r => r.Version == service.ActiveRevision)?.TestPassed == true ? null : "Verify the active revision with catalog.test_service and an expected result before reusing it."),
                AuthorizeAddAsync = (kind, _, _, _, _) => ValueTask.FromResult(kind is ServiceKind.CSharp or ServiceKind.Http ? null : "Author C# or HTTP services; use the configured model/MCP tools for other kinds.")
            }).Concat(ServiceRevisionTools.Build(catalog));
        }
    }
}
