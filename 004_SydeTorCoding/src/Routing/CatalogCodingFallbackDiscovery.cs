/*
 * Builds fallback lanes from provider model catalogs: each provider named in the settings that
 * exposes a catalog is queried in turn, and its qualifying models become lanes until the candidate
 * cap is reached. Lanes get priorities after the configured ones, and a reason string comes back
 * when nothing is found.
 */
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Coding.Routing;

/// <summary>
/// Finds fallback lanes in the catalogs of the providers that Coding:FallbackDiscovery names, when it is on:
/// models that take tools, within the price caps, preferred namespaces first, not already configured or tried.
/// </summary>
public sealed class CatalogCodingFallbackDiscovery(ILlmProviderRegistry registry, IOptions<CodingOptions> options) : ICodingFallbackDiscovery
{
    public async Task<CodingFallbackDiscoveryResult> DiscoverAsync(
        IReadOnlyList<CodingLane> configured,
        IReadOnlyList<CodingLane> tried,
        CodingFallbackContext context,
        CancellationToken ct)
    {
        var settings = options.Value.FallbackDiscovery;
        if (!settings.Enabled) return new([], "Fallback discovery is off (Coding:FallbackDiscovery:Enabled).");
        // Provider and model are lowercased so a casing difference cannot re-offer a lane that is
        // already configured or tried.
        var known = configured.Concat(tried).Select(l => (l.Provider.ToLowerInvariant(), l.Model.ToLowerInvariant())).ToHashSet();
        // With configured priorities 3 and 7, new lanes get 8, 9 and so on; with none configured
        // they start at 100.
        var priority = configured.Count == 0 ? 100 : configured.Max(l => l.Priority) + 1;
        var found = new List<CodingLane>();
        foreach (var name in settings.Providers)
        {
            if (found.Count >= settings.MaxCandidates) break;
            if (registry.GetProvider(name) is not ILlmModelCatalogProvider provider) continue;
            LlmModelCatalog catalog;
            // A failing catalog fetch skips that provider, but once the token is cancelled the
            // exception propagates.
            try { catalog = await provider.GetModelCatalogAsync(ct).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested) { continue; }
            // Bare catalog IDs are assumed to take tools and carry no prices, so the price caps
            // never exclude them.
            var models = catalog.Details.Count > 0 ? catalog.Details : catalog.Models.Select(id => new LlmCatalogModel(id) { SupportsTools = true }).ToList();
            // A cap of zero or less turns its check off, and an unpriced model passes. Models
            // matching an earlier preferred namespace prefix sort first, unmatched ones last, and
            // the sort is stable, so ties keep catalog order.
            foreach (var model in models
                         .Where(m => m.SupportsTools
                             && (settings.MaxInputPricePerMillionUsd <= 0 || m.InputPricePerMillionUsd is not { } input || input <= settings.MaxInputPricePerMillionUsd)
                             && (settings.MaxOutputPricePerMillionUsd <= 0 || m.OutputPricePerMillionUsd is not { } output || output <= settings.MaxOutputPricePerMillionUsd)
                             && !known.Contains((name.ToLowerInvariant(), m.Id.ToLowerInvariant())))
                         .OrderBy(m => settings.PreferredModelNamespaces.FindIndex(ns => m.Id.StartsWith(ns.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : int.MaxValue)
                         .Take(settings.MaxCandidates - found.Count))
            {
                found.Add(new CodingLane($"{name}-{model.Id}", name, model.Id)
                {
                    Description = $"Found in the {name} catalog after {context.LastOutcome}",
                    Priority = priority++,
                });
            }
        }
        return new(found, found.Count == 0 ? "No catalog model fits the fallback settings." : null);
    }
}
