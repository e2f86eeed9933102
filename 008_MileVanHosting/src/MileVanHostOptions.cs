using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Interaction;

namespace MileVan.Hosting;

/// <summary>What a host is composed for: the repository, the data folder, the configuration and the host's own services.</summary>
public sealed class MileVanHostOptions
{
    /// <summary>The repository the host works in; a relative path resolves against the current directory.</summary>
    public required string RepositoryRoot { get; init; }

    /// <summary>The data folder: settings, sessions, secrets.</summary>
    public required MileVanDataPaths DataPaths { get; init; }

    /// <summary>The configuration the options bind from; null binds nothing and keeps every default.</summary>
    public IConfiguration? Configuration { get; init; }

    /// <summary>The host's own registrations, run before the defaults so that they replace them.</summary>
    public Action<IServiceCollection>? ConfigureServices { get; init; }

    /// <summary>The broker that asks the person for permission; null auto-approves.</summary>
    public IPermissionBroker? PermissionBroker { get; init; }

    /// <summary>The broker that puts the agent's questions (user.ask) to the person; null answers them in the conversation.</summary>
    public IUserQuestionBroker? UserQuestionBroker { get; init; }

    /// <summary>Whether the self-improvement services are registered.</summary>
    public bool SelfImprovement { get; init; }
}
