/*
 * Renders a provider-lane select and, once Pick names a lane listed in Lanes, a model ID input
 * with datalist suggestions, an optional lookup button and a catalog notice. The component never
 * changes Pick itself: every choice is sent through PickChanged, and the view follows whatever
 * Pick the parent passes back. Model lookups go out through LoadCatalog with the lane name, and
 * the returned Catalog is used only while its Lane matches the picked lane.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SydeTor.Chat.Components;

/// <summary>
/// Lets the user choose a reviewer provider lane and type or pick a model ID for it.
/// </summary>
public class ReviewReviewerPicker : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute on every rendered element so that selectors scoped to it
    /// match this component's markup.
    /// </summary>
    private const string ScopeAttribute = "b-9vkcz1pj5w";
    /// <summary>
    /// Caps the datalist options, the lane's default model included.
    /// </summary>
    private const int MaxSuggestedModels = 60;

    /// <summary>
    /// Each instance gets fresh ids, so several pickers on one page keep their label-for and
    /// input-list links pointing at their own elements.
    /// </summary>
    private readonly string _laneId = "review-provider-" + Guid.NewGuid().ToString("N");
    private readonly string _modelId = "review-model-" + Guid.NewGuid().ToString("N");
    private readonly string _modelsId = "review-models-" + Guid.NewGuid().ToString("N");

    [Parameter]
    [EditorRequired]
    public string Title { get; set; } = "";

    [Parameter]
    public string? InputClass { get; set; }

    [Parameter]
    public string ButtonClass { get; set; } = "chat-changes__btn";

    [Parameter]
    public IReadOnlyList<ReviewReviewerLane> Lanes { get; set; } = Array.Empty<ReviewReviewerLane>();

    [Parameter]
    public ReviewReviewerPick? Pick { get; set; }

    [Parameter]
    public ReviewReviewerCatalog? Catalog { get; set; }

    [Parameter]
    public EventCallback<ReviewReviewerPick?> PickChanged { get; set; }

    /// <summary>Asks the host to look up the models of the given lane.</summary>
    [Parameter]
    public EventCallback<string> LoadCatalog { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review-reviewer");
        builder.AddAttribute(2, ScopeAttribute);

        BuildLaneSelect(builder);

        // The model picker appears only when Pick's lane name matches an entry in Lanes; otherwise
        // only the lane select renders.
        var selectedLane = Lanes.FirstOrDefault(lane => lane.Name == Pick?.Lane);
        if (selectedLane is not null)
            BuildModelPicker(builder, selectedLane, Pick!);

        builder.CloseElement();
    }

    private void BuildLaneSelect(RenderTreeBuilder builder)
    {
        // Regions 3 and 4 give each helper its own sequence-number scope, so both can number from
        // 0 without clashing with the caller or each other.
        builder.OpenRegion(3);

        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "for", _laneId);
        builder.AddAttribute(2, ScopeAttribute);
        builder.AddContent(3, Title);
        builder.AddContent(4, " provider");
        builder.CloseElement();

        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "id", _laneId);
        builder.AddAttribute(8, "class", InputClass);
        builder.AddAttribute(9, "value", Pick?.Lane);
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeLaneAsync));
        builder.AddAttribute(11, ScopeAttribute);

        builder.OpenElement(12, "option");
        // Its value is empty, so choosing it makes ChangeLaneAsync find no lane (unless a lane's
        // name is empty) and send a null pick.
        builder.AddAttribute(13, "value");
        builder.AddAttribute(14, ScopeAttribute);
        builder.AddMarkupContent(15, "Choose provider…");
        builder.CloseElement();

        foreach (var lane in Lanes)
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", lane.Name);
            // Blazor leaves out a false bool attribute, so only the option matching Pick's lane is
            // marked selected.
            builder.AddAttribute(18, "selected", Pick?.Lane == lane.Name);
            builder.AddAttribute(19, ScopeAttribute);
            builder.AddContent(20, $"{lane.Provider} ({lane.Name})");
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseRegion();
    }

    private void BuildModelPicker(RenderTreeBuilder builder, ReviewReviewerLane lane, ReviewReviewerPick pick)
    {
        // A catalog fetched for another lane is dropped, e.g. results still held after switching
        // from lane A to lane B.
        var catalog = Catalog?.Lane == pick.Lane ? Catalog : null;

        builder.OpenRegion(4);

        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "for", _modelId);
        builder.AddAttribute(2, ScopeAttribute);
        builder.AddContent(3, Title);
        builder.AddContent(4, " model ID");
        builder.CloseElement();

        builder.AddMarkupContent(5, "\n        ");

        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "id", _modelId);
        builder.AddAttribute(8, "class", InputClass);
        builder.AddAttribute(9, "type", "text");
        builder.AddAttribute(10, "list", _modelsId);
        builder.AddAttribute(11, "value", pick.Model);
        builder.AddAttribute(12, "autocomplete", "off");
        // The handler captures the pick from this render, which ChangeModelAsync compares with the
        // current Pick to drop stale keystrokes.
        builder.AddAttribute(13, "maxlength", "256");
        builder.AddAttribute(14, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeModelAsync(pick, e)));
        builder.AddAttribute(15, ScopeAttribute);
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n        ");

        builder.OpenElement(17, "datalist");
        builder.AddAttribute(18, "id", _modelsId);
        builder.AddAttribute(19, ScopeAttribute);
        foreach (var model in Models(lane, catalog, pick.Model))
        {
            builder.OpenElement(20, "option");
            builder.AddAttribute(21, "value", model);
            builder.AddAttribute(22, ScopeAttribute);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The lookup button appears only when the parent has wired LoadCatalog.
        if (LoadCatalog.HasDelegate)
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", ButtonClass);
            builder.AddAttribute(26, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadCatalog.InvokeAsync(pick.Lane)));
            builder.AddAttribute(27, ScopeAttribute);
            builder.AddContent(28, $"Look up {Title.ToLowerInvariant()} models");
            builder.CloseElement();
        }

        // The role=status attribute lets assistive technology announce the catalog's notice when
        // it appears.
        if (catalog?.Notice is { } notice)
        {
            builder.OpenElement(29, "small");
            builder.AddAttribute(30, "role", "status");
            builder.AddAttribute(31, ScopeAttribute);
            builder.AddContent(32, notice);
            builder.CloseElement();
        }

        builder.CloseRegion();
    }

    private Task ChangeLaneAsync(ChangeEventArgs e)
    {
        // A new lane always starts from its DefaultModel, and a value matching no lane name yields
        // a null pick.
        var chosen = Lanes.FirstOrDefault(lane => lane.Name == e.Value?.ToString());
        return PickChanged.InvokeAsync(
            chosen is null ? null : new ReviewReviewerPick(chosen.Name, chosen.Provider, chosen.DefaultModel));
    }

    /// <summary>Ignores input that arrives after the lane or provider was switched.</summary>
    private Task ChangeModelAsync(ReviewReviewerPick pick, ChangeEventArgs e)
    {
        // Example: the user switches from lane A to lane B, then an input event captured with lane
        // A arrives; Pick's lane is now B, so the event is ignored.
        var current = Pick;
        if (current is null || current.Lane != pick.Lane || current.Provider != pick.Provider)
            return Task.CompletedTask;

        // The with-expression keeps Lane and Provider and replaces only Model; a null value
        // becomes an empty string.
        return PickChanged.InvokeAsync(pick with { Model = e.Value?.ToString() ?? "" });
    }

    /// <summary>The lane's default model followed by catalog models matching the typed text.</summary>
    private static IEnumerable<string> Models(ReviewReviewerLane lane, ReviewReviewerCatalog? catalog, string model) =>
        (catalog?.Models ?? Array.Empty<string>())
            .Prepend(lane.DefaultModel)
            .Where(id => id.Length > 0)
            .Where(id => id.Contains(model, StringComparison.OrdinalIgnoreCase) || model == lane.DefaultModel)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxSuggestedModels);
}
