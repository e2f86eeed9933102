using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>The models that a workspace's lanes can be set to, read from each lane's catalog.</summary>
public sealed class WorkspaceModelSelections(IServiceProvider services, CodingCatalogLifetime lifetime)
{
    /// <summary>
    /// Every lane's catalog as one: each model once, in lane order, with what the catalogs know of it. A lane whose
    /// catalog cannot be read still offers its configured model; the reasons are given only when no catalog was read.
    /// </summary>
    public async Task<LlmModelCatalog> ListWithCatalogInfo(CancellationToken ct = default)
    {
        using var read = lifetime.Enter(ct);
        using var scope = services.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<CodingModelCatalog>();
        var models = new List<string>();
        var details = new List<LlmCatalogModel>();
        var efforts = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var sources = new List<string>();
        var reasons = new List<string>();
        foreach (var lane in scope.ServiceProvider.GetRequiredService<ICodingLaneSource>().GetLanes().Lanes)
        {
            LlmModelCatalog lanes;
            try { lanes = await catalog.GetCatalogAsync(lane, read.Token).ConfigureAwait(false); }
            catch (Exception error) when (!read.Token.IsCancellationRequested)
            {
                lanes = new([], "lane:" + lane.Name) { UnavailableReason = error.Message };
            }
            if (lanes.UnavailableReason is { } reason) reasons.Add(reason);
            else sources.Add(lanes.Source);
            foreach (var model in lanes.Models.Append(lane.Model).Where(m => !string.IsNullOrWhiteSpace(m)))
                if (!models.Contains(model, StringComparer.OrdinalIgnoreCase)) models.Add(model);
            details.AddRange(lanes.Details.Where(d => !details.Any(known => known.Id.Equals(d.Id, StringComparison.OrdinalIgnoreCase))));
            foreach (var (model, modelEfforts) in lanes.ReasoningEfforts) efforts.TryAdd(model, modelEfforts);
        }
        return new LlmModelCatalog(models, string.Join(", ", sources.Distinct()))
        {
            Details = details,
            ReasoningEfforts = efforts,
            UnavailableReason = sources.Count == 0 && reasons.Count > 0 ? string.Join(" ", reasons.Distinct()) : null,
        };
    }
}
