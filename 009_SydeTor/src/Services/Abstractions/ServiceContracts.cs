using System.Text.Json;

namespace SydeTor.Services.Abstractions;

/// <summary>Where a saved service's file access is rooted: the agent's sandbox.</summary>
public interface IServiceFileWorkspace
{
    /// <summary>The root every service path resolves under.</summary>
    string Root { get; }

    /// <summary>The full path of <paramref name="path"/>; paths outside <see cref="Root"/> are refused.</summary>
    string Resolve(string path);
}

/// <summary>The HTTP access saved services use.</summary>
public interface IServiceHttpClient
{
    /// <summary>Sends <paramref name="request"/> and returns the response.</summary>
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct);
}

/// <summary>The kind of a saved service.</summary>
public enum ServiceKind
{
    /// <summary>Parameterized C# run with the service globals (<c>Input</c>, <c>Web</c>, <c>Files</c>, <c>Progress</c>, <c>Cancellation</c>).</summary>
    CSharp,

    /// <summary>One templated HTTP request.</summary>
    Http
}

/// <summary>One saved version of a service: its configuration and whether a test verified it.</summary>
public sealed record ServiceRevision(int Version, JsonElement Config, DateTimeOffset CreatedAt)
{
    /// <summary>A test with an expected result passed on this revision.</summary>
    public bool TestPassed { get; init; }

    /// <summary>When it was last tested.</summary>
    public DateTimeOffset? TestedAt { get; init; }
}

/// <summary>A saved service with all its revisions.</summary>
public sealed record SavedService(string Name, ServiceKind Kind, string Description, IReadOnlyList<ServiceRevision> Revisions)
{
    /// <summary>The revision calls run; 0 when none is active.</summary>
    public int ActiveRevision { get; init; }
}

/// <summary>The persistent store of saved services.</summary>
public interface IServiceStore
{
    /// <summary>Creates the store's schema when it is missing.</summary>
    Task InitializeAsync(CancellationToken ct);

    /// <summary>Every saved service.</summary>
    Task<IReadOnlyList<SavedService>> ListAsync(CancellationToken ct);

    /// <summary>The service of this name, or null.</summary>
    Task<SavedService?> GetAsync(string name, CancellationToken ct);

    /// <summary>
    /// Adds a revision (creating the service at version 1); <paramref name="baselineVersion"/> is
    /// the latest version the writer read, 0 for a new service.
    /// </summary>
    Task<ServiceRevision> AddRevisionAsync(string name, ServiceKind kind, string description, JsonElement config,
        int baselineVersion, CancellationToken ct);

    /// <summary>Records a test outcome on a revision.</summary>
    Task RecordTestAsync(string name, int version, bool passed, CancellationToken ct);

    /// <summary>Makes <paramref name="version"/> the active revision.</summary>
    Task ActivateAsync(string name, int version, CancellationToken ct);
}
