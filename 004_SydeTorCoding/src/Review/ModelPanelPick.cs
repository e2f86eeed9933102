namespace SydeTor.Coding.Review;

/// <summary>
/// One model of a compare/review panel: a lane and, when it is not the lane's own, the model.
/// Written as <c>lane</c> or <c>lane:model</c>.
/// </summary>
public sealed record ModelPanelPick(string Lane, string? Model)
{
    /// <summary>Reads <c>lane</c> or <c>lane:model</c>; a blank text or lane gives null.</summary>
    public static ModelPanelPick? Parse(string? text)
    {
        var value = text?.Trim() ?? "";
        var colon = value.IndexOf(':');
        var lane = (colon < 0 ? value : value[..colon]).Trim();
        var model = colon < 0 ? null : value[(colon + 1)..].Trim();
        return lane.Length == 0 ? null : new ModelPanelPick(lane, string.IsNullOrEmpty(model) ? null : model);
    }

    /// <summary>The <c>lane</c> or <c>lane:model</c> text that <see cref="Parse"/> reads back.</summary>
    public override string ToString() => string.IsNullOrEmpty(Model) ? Lane : Lane + ":" + Model;
}
