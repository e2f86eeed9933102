using System.Globalization;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.LlmRouting.Decisions;

namespace SydeTor.Coding.Routing;

/// <summary>Suggested choices for automatic model selection, from the lanes and what their catalogs say.</summary>
public static class CodingDecisionCandidates
{
    /// <summary>
    /// One choice per lane that can run (a native lane needs a runner that supports it) and has a model: the lane's
    /// model, else its catalog's first, described from the catalog's metadata (tools, context, price, reasoning).
    /// A lane whose catalog cannot be read is still offered with its configured model; one with no model is left out.
    /// </summary>
    public static async Task<IReadOnlyList<ModelDecisionCandidate>> SuggestAsync(
        IReadOnlyList<CodingLane> lanes,
        CodingModelCatalog catalog,
        IEnumerable<INativeLaneRunner> runners,
        CancellationToken ct = default)
    {
        var nativeRunners = runners.ToArray();
        var candidates = new List<ModelDecisionCandidate>();
        foreach (var lane in lanes)
        {
            ct.ThrowIfCancellationRequested();
            if (lane.IsNative && !nativeRunners.Any(r => r.Supports(lane))) continue;
            LlmModelCatalog? models = null;
            try { models = await catalog.GetCatalogAsync(lane, ct).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            var model = !string.IsNullOrWhiteSpace(lane.Model) ? lane.Model : models?.Models.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(model)) continue;
            var details = models?.Details.FirstOrDefault(d => d.Id.Equals(model, StringComparison.OrdinalIgnoreCase));
            candidates.Add(new ModelDecisionCandidate(Guid.NewGuid().ToString("N"), lane.Name, model, Describe(lane, model, details)));
        }
        return candidates;
    }

    private static string Describe(CodingLane lane, string model, LlmCatalogModel? details)
    {
        var parts = new List<string> { $"{model} on {lane.SelectionLabel}" };
        if (!string.IsNullOrWhiteSpace(lane.Description)) parts.Add(lane.Description!);
        if (lane.IsNative) parts.Add("runs the provider's own coding agent");
        if (details is not null)
        {
            if (details.SupportsTools) parts.Add("uses tools");
            if (details.ContextTokens is { } context) parts.Add(context.ToString("N0", CultureInfo.InvariantCulture) + " token context");
            if (details.InputPricePerMillionUsd is { } input && details.OutputPricePerMillionUsd is { } output)
                parts.Add(string.Create(CultureInfo.InvariantCulture, $"${input:0.##}/${output:0.##} per million tokens in/out"));
            if (details.ReasoningEfforts is { Count: > 0 } efforts) parts.Add("reasoning " + string.Join("/", efforts));
        }
        if (lane.ModelLocation == CodingModelLocation.Local) parts.Add("runs on this computer");
        return string.Join("; ", parts) + ".";
    }
}
