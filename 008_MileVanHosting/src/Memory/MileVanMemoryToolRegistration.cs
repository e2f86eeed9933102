/*
 * Registers tool descriptors on the capability catalog when the host starts: first every
 * descriptor from the personal memory tools, then the repository memory tools built from the
 * coding options and the proposal store. Nothing is kept or registered after start, so stopping
 * has nothing to undo.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions;
using SydeTor.Agent.Abstractions;
using SydeTor.Coding;
using SydeTor.Coding.Memory;
using SydeTor.Coding.Routing;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Puts the personal memory tools and the repository memory tools on the runtime's capability
/// catalog once the application has started.
/// </summary>
public sealed class MileVanMemoryToolRegistration : IHostedService, IRuntimeCapabilityRegistration
{
    private readonly IServiceProvider _services;

    public MileVanMemoryToolRegistration(IServiceProvider services)
    {
        _services = services;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Services are looked up here at start rather than injected through the constructor.
        var catalog = _services.GetRequiredService<ICapabilityCatalog>();
        var tools = _services.GetRequiredService<MileVanMemoryTools>();
        foreach (var descriptor in tools.Descriptors)
        {
            catalog.Register(descriptor);
        }

        var coding = _services.GetRequiredService<IOptions<CodingOptions>>();
        // The root and settings are passed as lambdas, so the tools read coding.Value when they
        // call them rather than once at registration.
        foreach (var descriptor in RepoMemoryTools.Create(
             () => coding.Value.RepositoryRoot,
             () => coding.Value.RepoMemory,
             _services.GetRequiredService<IRepoMemoryProposalStore>()))
        {
            catalog.Register(descriptor);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
