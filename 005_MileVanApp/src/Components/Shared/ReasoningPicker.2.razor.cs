/*
 * Lets the user pick a reasoning effort for a model with a slider, encoding the choice into the
 * bound model string as "model@effort" through Model and ModelChanged. Slider position 0 means the
 * provider default and sends the bare model; positions 1 to N map onto the list of efforts. The
 * efforts come from the matching catalog entry in Models, or failing that from
 * ModelRouteCapabilities for the Provider that OnParametersSet resolves.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Providers;
using System.Linq;

namespace MileVan.App.Components.Shared;

public class ReasoningPicker : ComponentBase
{
    [Parameter] public string Model { get; set; } = "";
    [Parameter] public IReadOnlyList<LlmCatalogModel> Models { get; set; } = [];
    [Parameter] public EventCallback<string> ModelChanged { get; set; }
    [Parameter] public CodingLane? Lane { get; set; }
    [Parameter] public WorkspaceHost? Workspace { get; set; }
    [Parameter] public string? CatalogProvider { get; set; }
    [Parameter] public bool Disabled { get; set; }
    /// <summary>
    /// This is the provider used by the ModelRouteCapabilities fallback in EffortsFor, and it is
    /// recomputed whenever parameters are set.
    /// </summary>
    private string Provider = "";

    protected override void OnParametersSet()
    {
        // Precedence is CatalogProvider, then the lane's Provider, then the empty string.
        Provider = CatalogProvider ?? Lane?.Provider ?? "";
        // For a native lane with no explicit CatalogProvider, the first registered
        // INativeLaneRunner that supports the lane supplies the catalog provider, or "" if none
        // does. The scope is disposed when the method returns.
        if (CatalogProvider is null && Lane is { IsNative: true } native && Workspace is not null)
        {
            using var scope = Workspace.Services.CreateScope();
            Provider = scope.ServiceProvider.GetServices<INativeLaneRunner>()
                .FirstOrDefault(r => r.Supports(native))?.ModelCatalogProvider ?? "";
        }
    }

    private string BaseModel
    {
        get
        {
            // The "@suffix" is stripped only when the suffix is a known effort for the prefix.
            // With efforts [low, high], "m@high" becomes "m", while "m@other" stays whole.
            // Requiring i > 0 means a leading '@' never splits the string.
            var i = Model.LastIndexOf('@');
            return i > 0 && EffortsFor(Model[..i]).Contains(Model[(i + 1)..], StringComparer.Ordinal)
                ? Model[..i] : Model;
        }
    }

    /// <summary>
    /// Effort is whatever BaseModel stripped off, so "m@high" gives "high" and a bare model gives
    /// "".
    /// </summary>
    private string Effort => BaseModel.Length < Model.Length ? Model[(BaseModel.Length + 1)..] : "";

    /// <summary>
    /// The model id is matched case-insensitively. Either a missing catalog entry or a null
    /// ReasoningEfforts falls through to ModelRouteCapabilities.
    /// </summary>
    private IReadOnlyList<string> EffortsFor(string model) => Models
        .FirstOrDefault(m => m.Id.Equals(model, StringComparison.OrdinalIgnoreCase))?.ReasoningEfforts
        ?? ModelRouteCapabilities.ReasoningEfforts(Provider, model);

    private IReadOnlyList<string> Efforts => EffortsFor(BaseModel);
    /// <summary>
    /// Level is one-based, so efforts [low, medium, high] with "medium" give 2. A non-empty Effort
    /// was already confirmed to be in this list by BaseModel, so IndexOf cannot return -1 here.
    /// </summary>
    private int Level => Effort.Length == 0 ? 0 : Efforts.ToList().IndexOf(Effort) + 1;

    /// <summary>
    /// Any other value has its first letter capitalised, so "medium" becomes "Medium".
    /// </summary>
    private static string Label(string value) => value switch
    {
        "" => "Provider default",
        "xhigh" => "Extra high",
        "max" => "Maximum",
        _ => char.ToUpperInvariant(value[0]) + value[1..]
    };

    /// <summary>
    /// Resetting sends the base model with the effort suffix removed.
    /// </summary>
    private Task ResetAsync() => Disabled ? Task.CompletedTask : ModelChanged.InvokeAsync(BaseModel);

    private Task ChangedAsync(ChangeEventArgs e)
    {
        // Input is ignored when disabled, when it is not an integer, or when it falls outside 0 to
        // Count. With efforts [low, high] on base "m", position 2 sends "m@high" and position 0
        // sends "m".
        if (Disabled || !int.TryParse(e.Value?.ToString(), out var position) || position < 0 || position > Efforts.Count)
            return Task.CompletedTask;
        return ModelChanged.InvokeAsync(position == 0 ? BaseModel : $"{BaseModel}@{Efforts[position - 1]}");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "thinking-picker");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", "Thinking level");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "thinking-picker__heading");
        builder.AddMarkupContent(6, "<span>Thinking level</span>\n        ");
        builder.OpenElement(7, "strong");
        builder.AddContent(8, Efforts.Count > 0 ? Label(Effort) : "Provider controlled");
        builder.CloseElement();
        // The reset button appears only when a recognised effort is currently selected.
        if (Effort.Length > 0 && Efforts.Count > 0)
        {
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "thinking-picker__reset");
            builder.AddAttribute(12, "aria-label", "Reset thinking level to provider default");
            builder.AddAttribute(13, "disabled", Disabled);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
            builder.AddMarkupContent(15, "↺");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Efforts.Count > 0)
        {
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "type", "range");
            builder.AddAttribute(18, "class", "thinking-picker__range");
            builder.AddAttribute(19, "aria-label", "Thinking level");
            builder.AddAttribute(20, "aria-valuetext", Label(Effort));
            builder.AddAttribute(21, "min", "0");
            // Max equals Count, giving one stop per effort plus stop 0 for the default.
            builder.AddAttribute(22, "max", (object)Efforts.Count);
            builder.AddAttribute(23, "step", "1");
            builder.AddAttribute(24, "value", (object)Level);
            builder.AddAttribute(25, "disabled", Disabled);
            builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n        ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "thinking-picker__scale");
            builder.AddMarkupContent(30, "<span>Default</span>");
            builder.OpenElement(31, "span");
            // The right end of the scale names the last effort; the Count > 0 check above
            // guarantees this index is valid.
            var efforts = Efforts;
            builder.AddContent(32, Label(efforts[efforts.Count - 1]));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "thinking-picker__note");
            // The note distinguishes having no model chosen from a model whose route offers no
            // adjustable efforts.
            builder.AddContent(35, Model.Length == 0
                ? "Choose a model to see its thinking options."
                : "This route controls thinking automatically. Choose another model or provider to adjust it.");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
