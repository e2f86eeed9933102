namespace SydeTor.Coding.Review;

/// <summary>
/// One model of a compare/review panel: a lane and, when it is not the lane's own, the model.
/// Written as <c>lane</c> or <c>lane:model</c>, each ':' of the lane doubled.
/// </summary>
public sealed record ModelPanelPick(string Lane, string? Model)
{
    /// <summary>Reads <c>lane</c> or <c>lane:model</c> (a doubled ':' is one of the lane's); a blank text or lane gives null.</summary>
    public static ModelPanelPick? Parse(string? text)
    {
        var value = text?.Trim() ?? "";
        var colon = -2;
        do colon = value.IndexOf(':', colon + 2); while (colon >= 0 && colon + 1 < value.Length && value[colon + 1] == ':');
        var lane = (colon < 0 ? value : value[..colon]).Replace("::", ":").Trim();
        var model = colon < 0 ? null : value[(colon + 1)..].Trim();
        return lane.Length == 0 ? null : new ModelPanelPick(lane, string.IsNullOrEmpty(model) ? null : model);
    }

    /// <summary>The <c>lane</c> or <c>lane:model</c> text that <see cref="Parse"/> reads back.</summary>
    public override string ToString() => Lane.Replace(":", "::") + (string.IsNullOrEmpty(Model) ? "" : ":" + Model);
}
