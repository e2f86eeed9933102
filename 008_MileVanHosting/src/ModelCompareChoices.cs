using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

public sealed record ModelCompareStart(
    string Question,
    IReadOnlyList<ModelPanelPick> Models,
    ModelPanelPick Judge)
{
    /// <summary>The model asked first (null: its lane's own model).</summary>
    public string? Model => Models.FirstOrDefault()?.Model;
}

/// <summary>Deterministic per-machine memory of compare-model choices.</summary>
public static class ModelCompareChoices
{
    /// <summary>
    /// Caps the remembered recent list; older picks beyond this count are dropped on each save.
    /// </summary>
    public const int MaxRecent = 8;

    /// <summary>
    /// A blank or whitespace model falls back to the lane's configured model, so a pick always
    /// carries a concrete model.
    /// </summary>
    public static ModelPanelPick Pick(CodingLane lane, string? model = null) =>
        new(lane.Name, string.IsNullOrWhiteSpace(model) ? lane.Model : model.Trim());

    /// <summary>
    /// Lane names match case-insensitively but models match exactly, and a null model equals an
    /// empty one.
    /// </summary>
    public static bool Same(ModelPanelPick a, ModelPanelPick b) =>
        string.Equals(a.Lane, b.Lane, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Model ?? "", b.Model ?? "", StringComparison.Ordinal);

    public static IReadOnlyList<ModelPanelPick> Available(
        IEnumerable<ModelPanelPick>? stored, IReadOnlyList<CodingLane> lanes)
    {
        var result = new List<ModelPanelPick>();
        foreach (var pick in stored ?? [])
        {
            if (pick is null || string.IsNullOrWhiteSpace(pick.Lane)) continue;
            // Native lanes are never offered for comparison, even when a stored pick names one.
            var lane = lanes.FirstOrDefault(l =>
                !l.IsNative && string.Equals(l.Name, pick.Lane, StringComparison.OrdinalIgnoreCase));
            if (lane is null) continue; // removed from config or never provisioned
            var normalized = Pick(lane, pick.Model);
            // First occurrence wins, so the stored order survives while duplicates after
            // normalization are dropped.
            if (!result.Any(r => Same(r, normalized))) result.Add(normalized);
        }
        return result;
    }

    public static void Remember(
        AppPreferences preferences, IReadOnlyList<ModelPanelPick> models, ModelPanelPick judge)
    {
        // The current models and judge go first so they lead the recent list; older entries
        // follow, and duplicates keep their earliest position.
        var unique = models.Append(judge)
            .Concat(preferences.RecentCompareModels ?? [])
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Lane))
            .Aggregate(new List<ModelPanelPick>(), (list, pick) =>
            {
                if (!list.Any(p => Same(p, pick))) list.Add(pick);
                return list;
            });
        preferences.RecentCompareModels = unique.Take(MaxRecent).ToList();
        // Stored as given, without deduplication or the blank-lane filter applied to the recent
        // list.
        preferences.LastCompareModels = models.ToList();
        preferences.CompareJudge = judge;
    }

    /// <summary>Absent pin means "this lane's own now-resolved model" — stored as explicit
    /// only when it differs from the lane's current model, so a picker default tracked across a
    /// model change never leaks into the durable per-step record.</summary>
    public static ModelPanelPick ForRequest(ModelPanelPick pick, IReadOnlyList<CodingLane> lanes)
    {
        var lane = lanes.FirstOrDefault(l => string.Equals(l.Name, pick.Lane, StringComparison.OrdinalIgnoreCase));
        // A pick equal to the lane's current model loses its model, and a pick naming an unknown
        // lane is returned unchanged.
        return lane is not null && string.Equals(lane.Model, pick.Model, StringComparison.Ordinal)
            ? new ModelPanelPick(lane.Name, null)
            : pick;
    }
}
