/*
 * Builds a private service provider from the host options and exposes lanes, provider names, model
 * catalogs, discovery refresh and scoped router access over it. The probing, refresh, catalog and
 * router calls each enter the catalog lifetime and use its token. Disposal calls StopAndDrainAsync
 * on that lifetime before disposing the provider. A second class reads a provider's API key from
 * its configured environment variable, or falls back to the repository's .env file.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>Read-only adapter over the coding lanes and their model catalogs.</summary>
public sealed class ModelSelectionCatalog:IAsyncDisposable
{
    private readonly ServiceProvider _services;private readonly CodingCatalogLifetime _lifetime;
    /// <summary>
    /// _shutdown is lazy, so repeated DisposeAsync calls share one shutdown task. _discoveryGate
    /// lets only one discovery refresh run at a time.
    /// </summary>
    private readonly Lazy<Task> _shutdown;private readonly SemaphoreSlim _discoveryGate=new(1,1);
    public ModelSelectionCatalog(MileVanHostOptions options)
    {var services=new ServiceCollection();services.AddLogging();services.AddMileVanHost(options);_services=services.BuildServiceProvider(new ServiceProviderOptions{ValidateScopes=true});
    _lifetime=_services.GetRequiredService<CodingCatalogLifetime>();_shutdown=new(DisposeCoreAsync);}
    public IReadOnlyList<CodingLane> Lanes=>_services.GetRequiredService<ICodingLaneSource>().GetLanes().Lanes;
    public CodingLane ResolveLane(string name)
    {using var scope=_services.CreateScope();return scope.ServiceProvider.GetRequiredService<ICodingLaneSource>().GetLanes().Resolve(name);}
    /// <summary>Startup-only: prefer the related non-Native sibling first, then lanes by priority.
    /// The first lane whose provider answers a bounded connectivity probe wins; otherwise the first ordered lane is returned.</summary>
    public async Task<CodingLane?> FindHealthyNonNativeLaneAsync(string? preferredLaneName,CancellationToken ct=default)
    {using var read=_lifetime.Enter(ct);using var scope=_services.CreateScope();
        var nonNative=scope.ServiceProvider.GetRequiredService<ICodingLaneSource>().GetLanes().Lanes.Where(l=>!l.IsNative).ToList();if(nonNative.Count==0)return null;
        // Maps a lane name to its tool-using sibling. For example, " Codex " trims and lowercases
        // to "codex" and becomes "codex-tools", while any other name passes through lowercased.
        var preferredSibling=preferredLaneName?.Trim().ToLowerInvariant() switch{"codex"=>"codex-tools","gemini-cli"=>"gemini-tools","grok-build"=>"grok-tools","claude"=>"claude-tools",var other=>other};
        // The preferred sibling sorts first with key 0, and the rest follow by ascending Priority.
        var ordered=nonNative.OrderBy(l=>string.Equals(l.Name,preferredSibling,StringComparison.OrdinalIgnoreCase)?0:1).ThenBy(l=>l.Priority).ToArray();
        // With no provider registry nothing can be probed, so the first ordered lane is returned
        // unchecked.
        var registry=scope.ServiceProvider.GetService<ILlmProviderRegistry>();if(registry is null)return ordered[0];
        foreach(var lane in ordered){read.Token.ThrowIfCancellationRequested();var provider=registry.GetProvider(lane.Provider);if(provider is null)continue;
            try{var probe=provider.TestConnectivityAsync();
                // Each probe gets at most four seconds. A lane wins only when its probe finishes
                // first and the first item of its result is true.
                if(await Task.WhenAny(probe,Task.Delay(TimeSpan.FromSeconds(4),read.Token)).ConfigureAwait(false)==probe&&(await probe.ConfigureAwait(false)).Item1)return lane;}
            catch(OperationCanceledException) when(read.Token.IsCancellationRequested){throw;}catch{}}
        // If no lane answers, the first ordered lane is still returned, so null only means there
        // are no non-Native lanes.
        return ordered[0];
    }
    /// <summary>
    /// The gate is released in finally, so a failed refresh does not block later ones.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct=default)
    {using var read=_lifetime.Enter(ct);await _discoveryGate.WaitAsync(read.Token).ConfigureAwait(false);try{await LocalCodingModelDiscovery.RefreshAsync(_services,read.Token).ConfigureAwait(false);}finally{_discoveryGate.Release();}}
    /// <summary>
    /// For a native lane, the first runner that supports it names the catalog provider. A
    /// non-native lane, or one with no such runner, uses its own provider.
    /// </summary>
    public string Provider(CodingLane lane){using var scope=_services.CreateScope();return lane.IsNative?scope.ServiceProvider.GetServices<INativeLaneRunner>().FirstOrDefault(r=>r.Supports(lane))?.ModelCatalogProvider??lane.Provider:lane.Provider;}
    public async Task<LlmModelCatalog> GetModelsAsync(CodingLane lane,CancellationToken ct=default)
    {using var read=_lifetime.Enter(ct);using var scope=_services.CreateScope();return await scope.ServiceProvider.GetRequiredService<CodingModelCatalog>().GetCatalogAsync(lane,read.Token).ConfigureAwait(false);}
    public async Task<T> WithRouterAsync<T>(Func<ILlmRouter,CancellationToken,Task<T>> compose,CancellationToken ct=default)
    {
        using var read=_lifetime.Enter(ct);
        // The scope is disposed in finally, after compose completes, so the router stays usable
        // for the whole callback.
        var scope=_services.CreateAsyncScope();
        try
        {
            var result=await compose(scope.ServiceProvider.GetRequiredService<ILlmRouter>(),read.Token).ConfigureAwait(false);
            // A finished result is still dropped by throwing if cancellation was requested while
            // compose ran.
            read.Token.ThrowIfCancellationRequested();return result;
        }finally{await scope.DisposeAsync();}
    }
    public ValueTask DisposeAsync()=>new(_shutdown.Value);
    /// <summary>
    /// The provider is disposed even if draining the lifetime throws.
    /// </summary>
    private async Task DisposeCoreAsync(){try{await _lifetime.StopAndDrainAsync().ConfigureAwait(false);}finally{await _services.DisposeAsync().ConfigureAwait(false);}}
}
public sealed class ModelSourceEnvironmentKeys(string repositoryRoot,IReadOnlyList<SydeTor.LlmRouting.Configuration.ConfiguredModelSource> sources)
{
    public string? Get(string provider)
    {
        // Only an enabled source for the provider, matched case-insensitively, names the variable.
        var name=sources.FirstOrDefault(s=>s.Enabled&&s.Provider.Equals(provider,StringComparison.OrdinalIgnoreCase))?.ApiKeyEnvironmentVariable;
        // A non-blank process environment variable wins over the .env file.
        if(string.IsNullOrWhiteSpace(name))return null;var value=Environment.GetEnvironmentVariable(name);if(!string.IsNullOrWhiteSpace(value))return value;
        var path=Path.Combine(repositoryRoot,".env");if(!File.Exists(path))return null;
        // Blank and # comment lines are skipped, and a leading "export " prefix is stripped.
        foreach(var raw in File.ReadLines(path)){var line=raw.Trim();if(line.Length==0||line[0]=='#')continue;if(line.StartsWith("export ",StringComparison.Ordinal))line=line[7..].TrimStart();
            // The first line whose trimmed key exactly equals the name decides the result.
            // Matching outer quotes are removed, so KEY="abc" gives abc, and a blank value returns
            // null without reading later lines.
            var i=line.IndexOf('=');if(i<1||line[..i].Trim()!=name)continue;var v=line[(i+1)..].Trim();if(v.Length>=2&&v[0]==v[^1]&&v[0] is'"'or'\'')v=v[1..^1];return string.IsNullOrWhiteSpace(v)?null:v;}
        return null;
    }
}
