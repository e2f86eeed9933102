/*
 * Edits a reasoning effort that is encoded as a suffix on the model string: "name@effort" selects
 * that effort, and a bare name means the provider default. The efforts for a model come first from
 * CatalogEfforts, then from the matching Models entry (ids compared ignoring case), then from
 * ModelRouteCapabilities for the resolved provider. OnParametersSet resolves that provider before
 * rendering. A range input maps 0 to the default and n to the n-th effort, and every change is
 * sent back as a whole model string through ModelChanged, so the parent holds the value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Providers;

namespace MileVan.App.Components.Shared;

public class ReasoningPicker : ComponentBase
{
    [Parameter] public string Model { get; set; } = "";
    [Parameter] public EventCallback<string> ModelChanged { get; set; }
    [Parameter] public CodingLane? Lane { get; set; }
    [Parameter] public WorkspaceHost? Workspace { get; set; }
    [Parameter] public string? CatalogProvider { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public IReadOnlyList<LlmCatalogModel> Models { get; set; } =
        Array.Empty<LlmCatalogModel>();

    /// <summary>
    /// Applicable effort levels per catalog model.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string, IReadOnlyList<string>>? CatalogEfforts { get; set; }

    private string Provider = "";

    protected override void OnParametersSet()
    {
        // CatalogProvider wins, then the lane's own provider. For a native lane with a workspace,
        // the block below replaces this with the catalog provider of the first registered runner
        // that supports the lane, or "" if no runner does.
        Provider = CatalogProvider ?? Lane?.Provider ?? "";
        if (CatalogProvider is null && Lane is { IsNative: true } && Workspace is not null)
        {
            // A fresh scope is created on each parameter set and disposed at the end of the block.
            using var scope = Workspace.Services.CreateScope();
            Provider = scope.ServiceProvider.GetServices<INativeLaneRunner>()
                .FirstOrDefault(r => r.Supports(Lane))?.ModelCatalogProvider ?? "";
        }
    }

    private string BaseModel
    {
        get
        {
            // The string is split at the last '@' only when the text after it is a known effort
            // for the text before it. For example, "m@high" gives "m" when "high" is listed for
            // "m", while "a@b" with no effort "b" stays whole. index > 0 leaves a leading '@'
            // unsplit. Efforts are matched case-sensitively.
            var index = Model.LastIndexOf('@');
            return index > 0 && EffortsFor(Model[..index]).Contains(Model[(index + 1)..], StringComparer.Ordinal)
                ? Model[..index] : Model;
        }
    }
    /// <summary>
    /// Empty when BaseModel kept the whole string; otherwise it is the text after the '@'.
    /// </summary>
    private string Effort => BaseModel.Length < Model.Length ? Model[(BaseModel.Length + 1)..] : "";

    private IReadOnlyList<string> EffortsFor(string model) =>
        CatalogEfforts?.TryGetValue(model, out var efforts) == true
            ? efforts
            : (Models.FirstOrDefault(m => m.Id.Equals(model, StringComparison.OrdinalIgnoreCase))?.ReasoningEfforts
                ?? ModelRouteCapabilities.ReasoningEfforts(Provider, model));

    private IReadOnlyList<string> Efforts => EffortsFor(BaseModel);
    /// <summary>
    /// 0 means provider default; otherwise it is the 1-based position. For example, efforts [low,
    /// medium, high] with Effort "high" give 3.
    /// </summary>
    private int Level => Effort.Length == 0 ? 0 : Efforts.ToList().IndexOf(Effort) + 1;

    /// <summary>
    /// Only the catch-all arm indexes value[0], and it is reached only for non-empty values because
    /// "" is matched first. For example, "medium" becomes "Medium".
    /// </summary>
    private static string Label(string value) => value switch
    {
        "" => "Provider default",
        "xhigh" => "Extra high",
        "max" => "Maximum",
        _ => char.ToUpperInvariant(value[0]) + value[1..],
    };

    /// <summary>
    /// Sending the base model drops the suffix, which returns to the provider default.
    /// </summary>
    private Task ResetAsync() =>
        Disabled ? Task.CompletedTask : ModelChanged.InvokeAsync(BaseModel);

    private Task ChangedAsync(ChangeEventArgs e)
    {
        // Unparsable or out-of-range slider values are ignored. For example, with [low, medium,
        // high] and base "m", "2" sends "m@medium" and "0" sends "m".
        if (Disabled || !int.TryParse(e.Value?.ToString(), out var level) || level < 0 || level > Efforts.Count)
            return Task.CompletedTask;
        return ModelChanged.InvokeAsync(level == 0 ? BaseModel : BaseModel + "@" + Efforts[level - 1]);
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
        // With no known efforts, the heading reports that the provider controls thinking instead
        // of naming a level.
        builder.AddContent(8, Efforts.Count > 0 ? Label(Effort) : "Provider controlled");
        builder.CloseElement();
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
            // The positions run from 0 to Count, with 0 reserved for the default, so there is one
            // more position than there are efforts.
            builder.AddAttribute(22, "max", Efforts.Count);
            builder.AddAttribute(23, "step", "1");
            builder.AddAttribute(24, "value", Level);
            builder.AddAttribute(25, "disabled", Disabled);
            builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
            builder.CloseElement();

            builder.AddMarkupContent(27, "\n        ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "thinking-picker__scale");
            builder.AddMarkupContent(30, "<span>Default</span>");
            builder.OpenElement(31, "span");
            var efforts = Efforts;
            // This branch runs only when Efforts is non-empty, so the last index exists.
            builder.AddContent(32, Label(efforts[efforts.Count - 1]));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "thinking-picker__note");
            // Distinguishes having no model yet from having a model whose route lists no efforts.
            builder.AddContent(35, Model.Length == 0
                ? "Choose a model to see its thinking options."
                : "This route controls thinking automatically. Choose another model or provider to adjust it.");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
