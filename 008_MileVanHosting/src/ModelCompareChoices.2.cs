/*
 * Builds and stores the model picks for a compare panel. Available keeps only stored picks whose
 * lane still exists and is not native, normalizes each one, and drops duplicates. Remember writes
 * the recent list, the last chosen models and the judge into preferences. ForRequest turns a pick
 * that matches its lane's default model into a null model. Same matches lanes case-insensitively
 * and models exactly, with a null model treated as empty.
 */
using SydeTor.Coding;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

public sealed record ModelCompareStart(string Question,IReadOnlyList<ModelPanelPick> Models,ModelPanelPick Judge);

public static class ModelCompareChoices
{
    public const int MaxRecent=8;
    /// <summary>
    /// A null or whitespace model falls back to the lane's default, and any other model is trimmed,
    /// so " x " becomes "x".
    /// </summary>
    public static ModelPanelPick Pick(CodingLane lane,string? model=null)=>new(lane.Name,string.IsNullOrWhiteSpace(model)?lane.Model:model.Trim());
    public static bool Same(ModelPanelPick a,ModelPanelPick b)=>string.Equals(a.Lane,b.Lane,StringComparison.OrdinalIgnoreCase)&&string.Equals(a.Model??"",b.Model??"",StringComparison.Ordinal);
    public static IReadOnlyList<ModelPanelPick> Available(IEnumerable<ModelPanelPick> stored,IReadOnlyList<CodingLane> lanes)
    {
        var output=new List<ModelPanelPick>();
        foreach(var pick in stored??Array.Empty<ModelPanelPick>())
            if(pick is not null && !string.IsNullOrWhiteSpace(pick.Lane) && lanes.FirstOrDefault(l=>!l.IsNative&&string.Equals(l.Name,pick.Lane,StringComparison.OrdinalIgnoreCase)) is {} lane)
            { var normalized=Pick(lane,pick.Model); if(!output.Any(r=>Same(r,normalized))) output.Add(normalized); }
        return output;
    }
    public static void Remember(AppPreferences preferences,IReadOnlyList<ModelPanelPick> models,ModelPanelPick judge)
    {
        // The list is built in order: current models, then the judge, then older recents. The
        // first copy of each pick wins, so new picks come first before the MaxRecent cap.
        var chosen=models.Append(judge).Concat(preferences.RecentCompareModels??new List<ModelPanelPick>()).Where(p=>p is not null&&!string.IsNullOrWhiteSpace(p.Lane))
            .Aggregate(new List<ModelPanelPick>(),(list,pick)=>{ if(!list.Any(p=>Same(p,pick)))list.Add(pick); return list;});
        preferences.RecentCompareModels=chosen.Take(MaxRecent).ToList();
        preferences.LastCompareModels=models.ToList();
        preferences.CompareJudge=judge;
    }
    public static ModelPanelPick ForRequest(ModelPanelPick pick,IReadOnlyList<CodingLane> lanes)
    {
        var lane=lanes.FirstOrDefault(l=>string.Equals(l.Name,pick.Lane,StringComparison.OrdinalIgnoreCase));
        // An unknown lane or a different model passes the pick through unchanged. A pick that
        // matches the lane's default becomes (lane.Name, null), which also uses the lane's own
        // casing for the name.
        return lane is null || !string.Equals(lane.Model,pick.Model,StringComparison.Ordinal) ? pick : new(lane.Name,null);
    }
}
