using System.Text.Json;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services;

/// <summary>Saved, versioned services: found, authored, tested, called and rolled back.</summary>
public interface IServiceCatalog
{
    /// <summary>Prepares the store.</summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>Services whose name or description holds any of the query's words; all for a blank query.</summary>
    Task<IReadOnlyList<SavedService>> SearchAsync(string? query, CancellationToken ct = default);

    /// <summary>The service of this name, or null.</summary>
    Task<SavedService?> GetAsync(string name, CancellationToken ct = default);

    /// <summary>Saves a new revision after checking its configuration (C# must compile); it is not active until tested and activated.</summary>
    Task<ServiceRevision> AddAsync(string name, ServiceKind kind, string description, JsonElement config, int baselineVersion, CancellationToken ct = default);

    /// <summary>Runs one revision with <paramref name="input"/>; returns its result text.</summary>
    Task<string> RunAsync(SavedService service, int version, JsonElement input, IProgress<string>? progress, CancellationToken ct = default);

    /// <summary>Runs a revision and records whether its result equals <paramref name="expected"/>.</summary>
    Task<(bool Passed, string Result)> TestAsync(string name, int version, JsonElement input, JsonElement expected, CancellationToken ct = default);

    /// <summary>Makes a tested revision the active one.</summary>
    Task ActivateAsync(string name, int version, CancellationToken ct = default);

    /// <summary>Activates the newest tested revision older than the active one; returns its version.</summary>
    Task<int> RollbackAsync(string name, CancellationToken ct = default);
}
