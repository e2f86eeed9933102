using Microsoft.Extensions.DependencyInjection;
using SydeTor.Coding;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner
{
    /// <summary>
    /// The task's route state for a turn that would start on <paramref name="lane"/> with
    /// <paramref name="model"/> (each null for the configured default): the lanes on offer, each marked
    /// with whether it can start a turn, where a declined request would go under
    /// <paramref name="handOffOnRefusal"/>, and the routes this runner's turns were seen on.
    /// </summary>
    public CodingRouteStatusSnapshot ReadRouteStatus(string? lane, string? model, bool handOffOnRefusal)
    {
        var live = _services.GetService<OllamaCodingLaneSource>();
        var (lanes, fallback) = live is not null
            ? live.ReadRouteOptions(lane ?? "", model ?? "", handOffOnRefusal)
            : (_services.GetService<ICodingLaneSource>()?.GetLanes() ?? CodingLaneSet.Empty, CodingRefusalFallback.Unchecked);
        if (live is null && CodingRefusalFallback.WhenOff(lanes, handOffOnRefusal) is { } off) fallback = off;
        // A pull of a lane's model on this computer holds that lane until it ends.
        var pull = _services.GetService<OllamaDownloadCoordinator>()?.Current;
        var options = lanes.Lanes.Select(l => l with
        {
            Availability = string.IsNullOrWhiteSpace(l.Model) ? CodingRouteAvailability.NoModel
                : pull is { IsRunning: true } && l.ModelLocation == CodingModelLocation.ThisComputer
                    && string.Equals(pull.Model, l.Model, StringComparison.OrdinalIgnoreCase)
                    ? CodingRouteAvailability.ConnectionAvailableFreeUpdating
                    : CodingRouteAvailability.Available,
        }).ToArray();
        var starting = lanes.Resolve(lane) is { } resolved ? options.First(o => o.Name == resolved.Name) : null;
        var paths = _services.GetService<MileVanDataPaths>();
        var sources = paths is null ? [] : new ModelSourcesStore(paths).ReadOrEmpty(out _).Sources;
        var names = sources.Where(s => s.Enabled).Select(s => new CodingProviderDisplayName(s.Provider, s.Name, s.Name))
            .Concat(options.Where(o => !string.IsNullOrWhiteSpace(o.SelectionGroup))
                .Select(o => new CodingProviderDisplayName(o.Provider, o.Name, o.SelectionGroup!)))
            .ToArray();
        lock (_gate)
        {
            var routes = _editActivity?.Routes ?? _observedModelRoutes;
            return new CodingRouteStatusSnapshot(
                starting,
                string.IsNullOrWhiteSpace(model) ? starting?.Model : model,
                options,
                fallback,
                _editActivity is { } editing ? editing.Selected : routes.LastOrDefault(r => r.Origin == "Selected for a turn"),
                _editActivity is { } edit ? edit.Reported : _lastProviderReportedRoute,
                routes,
                names,
                _running,
                _editActivity is not null || _jobStarted is not null,
                _editActivity is null ? _reportedCost : null);
        }
    }
}
