/*
 * Lets the user choose a provider lane, a model and a reasoning setting for one build, and reports
 * each choice to the parent through SelectionChanged. Initialization loads a model-selection
 * catalog on a background thread and keeps it only if the component is still alive. A lane change
 * first reports the lane's default model at once. It then resolves the provider and fetches the
 * full model list in the background. A generation counter drops results from lane changes that a
 * newer one, or disposal, has replaced. The component owns the catalog and disposes it on
 * teardown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Shared;

public class BuildModelPicker : ComponentBase, IAsyncDisposable
{
    [Inject] private AppState App { get; set; } = null!;
    [Parameter] public EventCallback<CodingModelChoice?> SelectionChanged { get; set; }

    private ModelSelectionCatalog? _catalog;
    private IReadOnlyList<CodingLane> _lanes = [];
    private IReadOnlyList<string> _models = [];
    private IReadOnlyList<LlmCatalogModel> _details = [];
    private string _lane = "";
    private string _model = "";
    private string _provider = "";
    private string? _error;
    private bool _providersLoading = true;
    private bool _loading;
    private bool _disposed;
    /// <summary>
    /// Incremented by every lane change and by DisposeAsync. An async step goes on only while the
    /// value it captured still equals this field.
    /// </summary>
    private int _generation;
    private CodingLane? SelectedLane => _lanes.FirstOrDefault(l => l.Name == _lane);
    /// <summary>
    /// This note appears in place of the model fields when no lane is selected.
    /// </summary>
    private string DefaultNote => !string.IsNullOrEmpty(App.Preferences.Current.DefaultModel)
        ? $"Your default is {App.Preferences.Current.DefaultLane} / {App.Preferences.Current.DefaultModel}."
        : "Lanverel Code will choose the starting model.";

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Creating and refreshing the catalog runs off the render thread. Both the catalog and
            // its lanes come back as a tuple so they are assigned together.
            var probe = await Task.Run(async () =>
            {
                var catalog = App.CreateModelSelectionCatalog();
                try
                {
                    await catalog.RefreshAsync();
                    return (catalog, catalog.Lanes);
                }
                catch
                {
                    // A failed refresh disposes the catalog before the exception is rethrown, so a
                    // half-built catalog is not leaked. The outer catch then shows the provider
                    // error.
                    await catalog.DisposeAsync();
                    throw;
                }
            });

            // The component may have been disposed during the await. In that case DisposeAsync saw
            // a null _catalog, so this branch must dispose the new catalog itself.
            if (_disposed)
            {
                await probe.catalog.DisposeAsync();
                return;
            }

            _catalog = probe.catalog;
            _lanes = probe.Lanes;
        }
        catch
        {
            _error = "Providers could not be loaded. Check your provider settings and reopen this form.";
        }
        finally
        {
            // The loading notice is cleared whether loading succeeded or failed.
            _providersLoading = false;
        }
    }

    private async Task LaneChangedAsync(string name)
    {
        _lane = name;
        // Captures this change's generation. For example, if the user picks lane A (generation 1)
        // and then lane B (generation 2), A's model list returns with 1 != 2 and is dropped.
        var generation = ++_generation;
        _error = null;
        _loading = false;
        _details = [];
        var lane = SelectedLane;
        // When the name matches no lane, or the catalog never loaded, the model is cleared and
        // null is reported to the parent.
        if (lane is null || _catalog is null)
        {
            _model = "";
            _models = [];
            await SelectionChanged.InvokeAsync(null);
            return;
        }
        // The parent gets a usable choice right away, so a slow or failed model fetch still leaves
        // the lane's default selected.
        _model = lane.Model;
        // Expose the catalog's default immediately; reasoning metadata is filled
        // after provider validation/hydration below.
        _models = [lane.Model];
        _provider = lane.Provider;
        await SelectionChanged.InvokeAsync(new CodingModelChoice(_lane, _model));
        // Resolving the provider may block, so it runs on the thread pool. Its result is used only
        // if this change is still current.
        var provider = await Task.Run(() => _catalog.Provider(lane));
        if (_disposed || generation != _generation)
        {
            return;
        }
        _provider = provider;
        _loading = true;
        try
        {
            // On failure the default model and the empty details remain, so the user can still
            // proceed with the lane's default.
            var catalog = await Task.Run(() => _catalog.GetModelsAsync(lane));
            if (!_disposed && generation == _generation)
            {
                _models = catalog.Models;
                _details = catalog.Details;
            }
        }
        catch
        {
            if (!_disposed && generation == _generation)
            {
                _error = "The model list is unavailable. You can still enter a model ID or choose another provider.";
            }
        }
        finally { if (!_disposed && generation == _generation) _loading = false; }
    }

    private Task ModelChangedAsync(string model)
    {
        _model = model;
        return SelectionChanged.InvokeAsync(new CodingModelChoice(_lane, model));
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // Invalidates every in-flight lane change, so none of them write state after disposal.
        _generation++;
        if (_catalog is not null)
        {
            await _catalog.DisposeAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "build-model-picker");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", "AI for this build");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sc-field");
        builder.AddMarkupContent(6, "<span class=\"sc-field__label\">Provider</span>\n        ");
        builder.OpenComponent<ProviderPicker>(7);
        builder.AddComponentParameter(8, "Label", "Provider for this build");
        builder.AddComponentParameter(9, "Value", _lane);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, LaneChangedAsync));
        builder.AddComponentParameter(11, "Lanes", _lanes);
        builder.AddComponentParameter(12, "IncludeAutomatic", true);
        builder.CloseComponent();
        builder.CloseElement();

        // The model and reasoning pickers render only for a lane that resolves. Otherwise the
        // default note is shown in their place.
        var lane = SelectedLane;
        if (lane is not null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sc-field");
            builder.AddMarkupContent(15, "<span class=\"sc-field__label\">Model</span>\n            ");
            builder.OpenComponent<ModelPicker>(16);
            builder.AddComponentParameter(17, "Value", _model);
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, ModelChangedAsync));
            builder.AddComponentParameter(19, "Models", _models);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(20, "\n        ");
            builder.OpenComponent<ReasoningPicker>(21);
            builder.AddComponentParameter(22, "Model", _model);
            builder.AddComponentParameter(23, "ModelChanged", EventCallback.Factory.Create<string>(this, ModelChangedAsync));
            builder.AddComponentParameter(24, "Lane", lane);
            builder.AddComponentParameter(25, "CatalogProvider", _provider);
            builder.AddComponentParameter(26, "Models", _details);
            builder.CloseComponent();

            if (_loading)
            {
                builder.AddMarkupContent(27, "<span class=\"sc-muted\" role=\"status\">Loading models…</span>");
            }
        }
        else
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "sc-muted");
            builder.AddContent(30, DefaultNote);
            builder.AddContent(31, " Choose a provider to pick the model and thinking level for this build.");
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "sc-muted");
            builder.AddAttribute(34, "role", "status");
            builder.AddContent(35, _error);
            builder.CloseElement();
        }

        if (_providersLoading)
        {
            builder.AddMarkupContent(36, "<span class=\"sc-muted\" role=\"status\">Looking for installed and connected providers…</span>");
        }

        builder.AddMarkupContent(37, "<a href=\"/settings\">Manage providers and defaults</a>");
        builder.CloseElement();
    }
}
