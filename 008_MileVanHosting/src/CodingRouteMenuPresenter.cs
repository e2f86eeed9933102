using SydeTor.Coding;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>How the route menu shows one lane: its glyph, whether it can be picked, why not, its subline and its runtime badge.</summary>
public static class CodingRouteMenuPresenter
{
    /// <summary>
    /// The lane's menu cell. Enabled is for a task that allows only local models (the lane's effective
    /// availability), BlockedEnabled for one that does not (the lane's own availability); Disabled gives
    /// the reason that applies when <paramref name="localOnlyActive"/> tells which; LimitEnabled is whether
    /// a spending limit applies, which it does for a lane whose model does not run on this device.
    /// </summary>
    public static (string Glyph, bool Enabled, string Disabled, bool BlockedEnabled, bool LimitEnabled) Cell(
        CodingLane lane, bool localOnlyActive = false)
    {
        var effective = EffectiveAvailability(lane);
        var shown = localOnlyActive ? effective : lane.Availability;
        var glyph = lane.IsNative ? "▸" : RunsHere(lane) ? "⌂" : "☁";
        return (glyph, effective == CodingRouteAvailability.Available, Reason(shown),
            lane.Availability == CodingRouteAvailability.Available, !RunsHere(lane));
    }

    /// <summary>The lane's availability for a task that allows only models on this device.</summary>
    public static CodingRouteAvailability EffectiveAvailability(CodingLane lane) =>
        lane.Availability != CodingRouteAvailability.Available || RunsHere(lane)
            ? lane.Availability
            : CodingRouteAvailability.LocalOnlyHeld;

    /// <summary>The line under the lane's label: its description, else its provider and model.</summary>
    public static string Subline(CodingLane lane) =>
        string.IsNullOrWhiteSpace(lane.Description) ? lane.Route : lane.Description;

    /// <summary>Where the lane runs; for a local-only task, whether that is allowed.</summary>
    public static string RuntimeBadge(CodingLane lane, bool localOnly) =>
        localOnly ? (RunsHere(lane) ? "Local" : "Held")
        : lane.IsNative ? "CLI"
        : lane.ModelLocation switch
        {
            CodingModelLocation.ThisComputer => "Local",
            CodingModelLocation.SelfOwned => "Remote",
            CodingModelLocation.ExternalService or CodingModelLocation.BuiltIn => "Cloud",
            _ => ""
        };

    /// <summary>The sentence a menu shows for a lane it cannot offer; empty when it can.</summary>
    private static string Reason(CodingRouteAvailability availability) => availability switch
    {
        CodingRouteAvailability.NoModel => "This lane has no model set.",
        CodingRouteAvailability.LocalOnlyHeld => "The task allows only models on this device.",
        CodingRouteAvailability.ConnectionAvailableFreeUpdating => "The model is being updated.",
        _ => ""
    };

    /// <summary>A harness lane whose reviewed endpoint is on this computer.</summary>
    private static bool RunsHere(CodingLane lane) =>
        !lane.IsNative && lane.ModelLocation == CodingModelLocation.ThisComputer;
}
