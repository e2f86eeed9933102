using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>Host-composed lane/model catalog used by pickers. Read-only; never replaces runtime preferences.</summary>
public sealed class ModelSelectionCatalog : IAsyncDisposable
{
    private readonly ServiceProvider _services;
    private readonly SemaphoreSlim _discoveryGate = new(1, 1);

    public ModelSelectionCatalog(MileVanHostOptions options)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        MileVanHostComposer.AddMileVanHost(services, options);
        // The catalog owns a private container built from the same host composition, so disposing
        // it disposes every service it created.
        _services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
    }

    public IReadOnlyList<CodingLane> Lanes => _services
        .GetRequiredService<ICodingLaneSource>().GetLanes().Lanes;

    /// <summary>Refresh the discovered local-model overlay before a picker opens, so it is honest
    /// about the installed models. Serialized so concurrent refreshes of the same shared store
    /// do not race.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Cancellation while waiting throws before the gate is taken, so the finally never
        // releases a gate this call does not hold.
        await _discoveryGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await LocalCodingModelDiscovery.RefreshAsync(_services, ct).ConfigureAwait(false);
        }
        finally
        {
            _discoveryGate.Release();
        }
    }

    /// <summary>Provider behind a lane. A native lane has no model probe of its own; the provider
    /// of a native runner that supports it serves instead, falling back to the lane's own.</summary>
    public string Provider(CodingLane lane)
    {
        if (!lane.IsNative) return lane.Provider;
        // Runners are resolved inside a scope so scoped services are disposed once the provider
        // name is read.
        using var scope = _services.CreateScope();
        return scope.ServiceProvider.GetServices<INativeLaneRunner>()
            .FirstOrDefault(r => r.Supports(lane))?.ModelCatalogProvider ?? lane.Provider;
    }

    public async Task<LlmModelCatalog> GetModelsAsync(CodingLane lane, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<CodingModelCatalog>().GetCatalogAsync(lane, ct).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => _services.DisposeAsync();
}

/// <summary>User-entered CLI API keys, resolved from the environment or the local .env beside the repository.</summary>
public sealed class ModelSourceEnvironmentKeys(
    string repositoryRoot,
    IReadOnlyList<SydeTor.LlmRouting.Configuration.ConfiguredModelSource> sources)
{
    public string? Get(string provider)
    {
        // Only the first enabled source for the provider counts; a disabled source never supplies
        // a key variable.
        var variable = sources.FirstOrDefault(s => s.Enabled &&
            s.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase))?.ApiKeyEnvironmentVariable;
        if (string.IsNullOrWhiteSpace(variable)) return null;
        var value = Environment.GetEnvironmentVariable(variable);
        // A non-blank process environment value takes precedence over the .env file.
        if (!string.IsNullOrWhiteSpace(value)) return value;
        var path = Path.Combine(repositoryRoot, ".env");
        if (!File.Exists(path)) return null;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // Strips a shell-style export prefix, so "export KEY=v" and "KEY=v" read the same.
            if (line.StartsWith("export ", StringComparison.Ordinal)) line = line[7..].TrimStart();
            var eq = line.IndexOf('=');
            // Requires a non-empty name before '='; key names compare case-sensitively, and the
            // first matching line decides even if its value is blank.
            if (eq < 1 || line[..eq].Trim() is not { } key
                || !key.Equals(variable, StringComparison.Ordinal)) continue;
            var entry = line[(eq + 1)..].Trim();
            // Removes one pair of matching surrounding quotes, e.g. "abc" becomes abc; a lone or
            // mismatched quote is kept.
            if (entry.Length >= 2 && entry[0] == entry[^1] && entry[0] is '"' or '\'')
                entry = entry[1..^1];
            return string.IsNullOrWhiteSpace(entry) ? null : entry;
        }
        return null;
    }
}
