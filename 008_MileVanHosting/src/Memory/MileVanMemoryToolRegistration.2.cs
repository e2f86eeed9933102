using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MileVan.Hosting.Chat;
using SydeTor.Agent.Abstractions;
using SydeTor.Coding;
using SydeTor.Coding.Memory;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Registers both memory tool families — personal and repository — in the host's capability catalog at host start,
/// after services are built and before any turn runs.
/// </summary>
public sealed class MileVanMemoryToolRegistration : IHostedService
{
    private readonly IServiceProvider _services;

    public MileVanMemoryToolRegistration(IServiceProvider services)
    {
        _services = services;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Resolved here rather than in the constructor because the catalog exists only once
        // services are built.
        var catalog = _services.GetRequiredService<ICapabilityCatalog>();
        foreach (var tool in _services.GetRequiredService<MileVanMemoryTools>().Descriptors)
        {
            catalog.Register(tool);
        }

        // The repository tools read the repository root and repo-memory settings through delegates,
        // so they see the options' current values when called.
        var coding = _services.GetRequiredService<IOptions<CodingOptions>>();
        // Delegates rather than values, so a later options change reaches the tools without
        // registering them again.
        foreach (var tool in RepoMemoryTools.Create(
                     () => coding.Value.RepositoryRoot,
                     () => coding.Value.RepoMemory,
                     _services.GetRequiredService<IRepoMemoryProposalStore>(),
                     "coding",
                     null))
        {
            catalog.Register(tool);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
