using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Chat.Components;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Providers;
using ModelReasoningSelection = SydeTor.Abstractions.LlmRouting.ModelReasoningSelection;

namespace MileVan.App.Components.Shared;

/// <summary>Model and reasoning-effort selection for composers.</summary>
public partial class ComposerModelPicker
{
    [Parameter] public string Model { get; set; } = "";
    [Parameter] public EventCallback<string> ModelChanged { get; set; }
    [Parameter] public CodingLane? Lane { get; set; }
    [Parameter] public WorkspaceHost? Workspace { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? AssistanceSummary { get; set; }
    [Parameter] public RenderFragment? AssistanceControls { get; set; }
    [Parameter] public RenderFragment? FavoriteControls { get; set; }
    [Parameter] public EventCallback OnOpening { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>Selectable reasoning levels per model, from a provider catalog. A model without
    /// an entry falls back to the provider-wide list.</summary>
    [Parameter] public IReadOnlyDictionary<string, IReadOnlyList<string>>? CatalogEfforts { get; set; }

    private ChatModelControl? _control;

    /// <summary>
    /// Model holds the base model and the effort as one combined value, split again on every read.
    /// </summary>
    private string BaseModel => ModelReasoningSelection.Split(Model).Base;
    private string Effort => ModelReasoningSelection.Split(Model).Effort;

    /// <summary>The provider whose model catalog applies to this lane: the catalog provider of the
    /// native runner for native lanes, otherwise the lane's own provider.</summary>
    private string Provider
    {
        get
        {
            if (Lane is not { IsNative: true } || Workspace is null)
                return Lane?.Provider ?? "";

            // Each read builds and disposes a service scope, and Efforts reads Provider whenever
            // the catalog has no entry for the model, so this runs on every render.
            using var scope = Workspace.Services.CreateScope();
            var runner = scope.ServiceProvider.GetServices<INativeLaneRunner>()
                .FirstOrDefault(r => r.Supports(Lane));
            // When no registered runner supports the lane, the provider is empty.
            return runner?.ModelCatalogProvider ?? "";
        }
    }

    /// <summary>Selectable reasoning levels for the current model: the model's own list from
    /// the catalog, or the provider-wide list when it carries none.</summary>
    private IReadOnlyList<string> Efforts =>
        CatalogEfforts?.TryGetValue(BaseModel, out var own) == true
            ? own
            : ModelRouteCapabilities.ReasoningEfforts(Provider, BaseModel);

    /// <summary>
    /// Only the effort changes here; the base model is kept and the combined value goes back
    /// through ModelChanged.
    /// </summary>
    private Task ChangedAsync(string effort)
        => ModelChanged.InvokeAsync(ModelReasoningSelection.Combine(BaseModel, effort));

    /// <summary>
    /// Before the first render _control is null, so this completes without opening anything.
    /// </summary>
    public Task OpenAsync() => _control?.OpenAsync() ?? Task.CompletedTask;
}
