/*
 * Renders a collapsible route-status panel for one coding task from a snapshot the parent passes
 * in. The summary line shows the refusal-fallback state, the selected route, the local-inference
 * flag and the latest route switch. The body adds the starting model, fallback details, switch and
 * route histories, reported cost and raw route identifiers. Provider ids are swapped for display
 * labels when the snapshot resolves to a single label, and the raw ids are then listed separately.
 * The component keeps its own copy of the task session so it can toggle local-inference-only
 * through the session catalog, optionally paired with the parent's begin/finish save callbacks. A
 * generation counter, bumped on task change and on disposal, stops a late save result from writing
 * into another task's state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MileVan.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RouteLane = SydeTor.Coding.Routing.CodingLane;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Shared;

/// <summary>
/// Hand-written render tree rather than Razor markup; the integer passed to each builder call is a
/// fixed sequence number that Blazor's diff relies on, so every call site needs its own constant
/// and loops reuse the same numbers on each pass.
/// </summary>
public class CodingRouteStatus : ComponentBase, IDisposable
{
    [Parameter, EditorRequired]
    public CodingRouteStatusSnapshot Status { get; set; } = null!;

    [Parameter]
    public bool ManualStart { get; set; }

    [Parameter]
    public IReadOnlyList<RouteSwitchReceipt> RouteSwitches { get; set; } = Array.Empty<RouteSwitchReceipt>();

    [Parameter]
    public EventCallback OnChooseModel { get; set; }

    [Parameter]
    public WorkspaceSessionInfo? TaskSession { get; set; }

    [Parameter]
    public WorkspaceSessionCatalog? SessionCatalog { get; set; }

    /// <summary>
    /// Local copy of TaskSession that can run ahead of the parameter after a confirmed save;
    /// OnParametersSet only replaces it on a task change or when the parent supplies a newer
    /// DestinationRevision.
    /// </summary>
    private WorkspaceSessionInfo? _destination;
    private bool _savingDestination;
    private bool _destinationUnavailable;
    private string? _destinationError;
    /// <summary>
    /// Incremented whenever the shown task changes and on disposal; a save captures it beforehand
    /// and drops its result if the value has moved.
    /// </summary>
    private int _destinationGeneration;

    /// <summary>
    /// An unconfirmable setting counts as off here, so the "On" badge and the held-fallback note
    /// are hidden while the state is unknown.
    /// </summary>
    private bool LocalInferenceOnly => _destination is { LocalInferenceOnly: true } && !_destinationUnavailable;

    /// <summary>
    /// Called with the session id when a save starts; a null return means the parent refused the
    /// save, and the returned action is later called with whether the session could be re-read.
    /// </summary>
    [Parameter]
    public Func<string, Action<bool>>? BeginDestinationSave { get; set; }

    [Parameter]
    public bool ComparisonInProgress { get; set; }

    [Parameter]
    public string? LatestRouteSwitchTurnId { get; set; }

    [Parameter]
    public bool SubmittingRouteSwitch { get; set; }

    /// <summary>
    /// The toggle stays read-only while a run or model comparison is active, while a save is
    /// pending, after a failed confirmation, or when the flag comes from a parent task.
    /// </summary>
    private bool DestinationDisabled =>
        Status.IsRunning ||
        ComparisonInProgress ||
        _savingDestination ||
        _destinationUnavailable ||
        _destination is { InheritedLocalInferenceOnly: true };

    /// <summary>
    /// Reconciles the parameter with the local copy; a different id resets all save state, while
    /// the same id only takes the parent's copy when its revision is strictly newer.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Also covers the first render (null local copy) and a switch to no task; the return skips
        // the revision check because the new session was just taken whole.
        if (TaskSession?.Id != _destination?.Id)
        {
            _destinationGeneration++;
            _destination = TaskSession;
            _savingDestination = false;
            _destinationUnavailable = false;
            _destinationError = null;
            return;
        }

        // A newer revision from the parent also clears the unavailable mark. Example: local
        // revision 4 and parent revision 5 replaces the copy; an equal revision 4 keeps the local
        // one, which may already hold a confirmed save.
        if (TaskSession is { } providerTruth &&
            _destination is { } localTruth &&
            providerTruth.DestinationRevision > localTruth.DestinationRevision)
        {
            _destination = providerTruth;
            _destinationUnavailable = false;
        }
    }

    /// <summary>
    /// Sets the flag through the catalog, then re-reads the session so that what is shown is the
    /// stored state rather than the requested one. The component's event handling re-renders after
    /// the returned task completes.
    /// </summary>
    private async Task SaveLocalInferenceOnlyAsync(bool required)
    {
        // A request equal to the current value is dropped, so the parent's begin callback is never
        // invoked for it.
        if (DestinationDisabled ||
            _destination is not { } current ||
            SessionCatalog is not { } catalog ||
            current.LocalInferenceOnly == required)
            return;

        // Without a BeginDestinationSave delegate finishSave stays null and the save goes ahead;
        // with one, a null result cancels before any state changes.
        var finishSave = BeginDestinationSave?.Invoke(current.Id);
        if (BeginDestinationSave is not null && finishSave is null)
            return;

        _savingDestination = true;
        _destinationError = null;
        // Captured before the first await so the check after it can tell whether the task changed
        // or the component was disposed in the meantime.
        var generation = _destinationGeneration;
        var confirmed = false;
        try
        {
            // Catalog work runs inside Task.Run; both inner blocks catch every exception, so the
            // awaited lambda always yields a session-or-null and an error text.
            var (confirmedSession, saveError) = await Task.Run(async () =>
            {
                // An InvalidOperationException's own message is shown to the user; any other
                // failure gets a generic retry text. The re-read below still runs in both cases.
                string? failure = null;
                try
                {
                    // The last known DestinationRevision is passed along with the new value.
                    await catalog.SetLocalInferenceOnlyAsync(
                        current.Id,
                        required,
                        current.DestinationRevision);
                }
                catch (InvalidOperationException ex) { failure = ex.Message; }
                catch (Exception)
                {
                    failure = "The inference setting could not be saved. Try again.";
                }

                // The re-read decides the displayed state even when the write failed, so a write
                // that succeeded despite an error is still picked up.
                try
                {
                    var session = await catalog.GetAsync(current.Id);
                    return (session, failure);
                }
                catch (Exception)
                {
                    // Both messages are combined when the write and the re-read fail. Example:
                    // failure "X" gives "X The saved inference setting could not be confirmed...";
                    // with no write failure only the second sentence remains.
                    return (
                        null,
                        (failure is null ? null : failure + " ") +
                        "The saved inference setting could not be confirmed. Reopen this task to check it.");
                }
            });
            // Set before the stale check so the finally block reports the real outcome to the
            // parent even when the result is discarded.
            confirmed = confirmedSession is not null;
            // A late result for a replaced task or a disposed component leaves the current state
            // alone; the saving flag was already cleared by OnParametersSet on the task change.
            if (generation != _destinationGeneration || _destination is not { } sameTask ||
                sameTask.Id != current.Id)
                return;

            _savingDestination = false;
            _destinationUnavailable = confirmedSession is null;
            // A successful re-read with no write error clears the message; a failed re-read with
            // no write error still gets a message because the state is now unknown.
            _destinationError = saveError ?? (confirmedSession is null
                ? "This task's inference setting is unavailable."
                : null);
            // Takes the re-read copy only if it is not older than the local one, so a newer
            // revision adopted from the parent during the save is kept.
            if (confirmedSession is { } durable && (_destination is null || durable.DestinationRevision >= _destination.DestinationRevision))
                _destination = durable;
        }
        finally
        {
            // Runs on every path after a started save, including the stale return, so the parent's
            // pending-save state is always closed.
            finishSave?.Invoke(confirmed);
        }
    }

    /// <summary>
    /// Only advances the generation, which makes any save still in flight drop its result.
    /// </summary>
    public void Dispose() => _destinationGeneration++;

    /// <summary>
    /// Local proof requires a non-native lane whose recorded local-inference route matches both its
    /// provider and its model; a missing route compares as null and gives false.
    /// </summary>
    private static bool HasLocalProof(RouteLane lane) =>
        !lane.IsNative && lane.LocalInferenceRoute?.Matches(lane.Provider, lane.Model) == true;

    private static string SwitchLabel(RouteSwitchStatus status) => status switch
    {
        RouteSwitchStatus.Queued => "Switch queued",
        RouteSwitchStatus.Applying => "Switching",
        RouteSwitchStatus.Confirmed => "Switch confirmed",
        RouteSwitchStatus.HeldBusy => "Switch held",
        RouteSwitchStatus.Superseded => "Switch superseded",
        RouteSwitchStatus.Cancelled => "Switch cancelled",
        RouteSwitchStatus.Interrupted => "Switch interrupted",
        _ => "Switch status unknown"
    };

    /// <summary>
    /// A Configured state without a lane falls through to "Not checked".
    /// </summary>
    private string FallbackLabel => Status.Fallback.State switch
    {
        CodingRefusalFallbackState.Configured when Status.Fallback.Lane is { } lane => DisplayRoute(lane.Name, lane.Provider, lane.Model),
        CodingRefusalFallbackState.Off => "Off",
        CodingRefusalFallbackState.NotPreferred => "Preference off",
        CodingRefusalFallbackState.NotConfigured => "Not configured",
        CodingRefusalFallbackState.Unavailable => "Unavailable",
        _ => "Not checked"
    };

    /// <summary>
    /// A null provider shows the model alone, e.g. "m1"; otherwise "p / m1".
    /// </summary>
    private static string RouteName(string? provider, string model) =>
        provider is null ? model : $"{provider} / {model}";

    private string DisplayRoute(string? lane, string? provider, string model) =>
        RouteName(DisplayProvider(lane, provider), model);

    /// <summary>
    /// Picks one display label for a provider id, preferring labels tied to the given lane and
    /// falling back to the raw id when the choice is ambiguous.
    /// </summary>
    private string? DisplayProvider(string? lane, string? provider)
    {
        if (provider is null)
            return null;

        // Deferred query over the snapshot's names, run separately by each lookup below; blank
        // labels never count as a choice.
        var names = Status.DisplayNames.Where(name =>
            string.Equals(name.ProviderId, provider, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(name.Label));
        // A null lane matches entries whose lane name is also null. Take(2) is enough to tell
        // exactly one label from several.
        var laneLabels = names
            .Where(name => string.Equals(name.LaneName, lane, StringComparison.OrdinalIgnoreCase))
            .Select(name => name.Label)
            .Distinct(StringComparer.Ordinal)
            .Take(2)
            .ToArray();
        // Example: provider "p" labelled "A" for lane "fast" and "B" for lane "slow" gives "A" for
        // lane "fast", while a lane with no entry sees two provider-wide labels and gets "p".
        if (laneLabels.Length == 1)
            return laneLabels[0];
        if (laneLabels.Length > 1)
            return provider;

        var providerLabels = names.Select(name => name.Label)
            .Distinct(StringComparer.Ordinal)
            .Take(2)
            .ToArray();
        return providerLabels.Length == 1 ? providerLabels[0] : provider;
    }

    private static string RouteLocation(CodingModelLocation location) => location switch
    {
        CodingModelLocation.Local => "This device",
        CodingModelLocation.Remote => "Remote server",
        CodingModelLocation.Cloud => "Cloud",
        _ => "Unknown"
    };

    /// <summary>
    /// Builds a summary line plus an expandable body; the sections are independent and each appears
    /// only when its data is present in the snapshot or parameters.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The last receipt for the latest switch turn becomes the current switch; all other
        // receipts go to the history list.
        var currentSwitch = RouteSwitches.LastOrDefault(receipt => receipt.TurnId == LatestRouteSwitchTurnId);
        var switchHistory = RouteSwitches.Where(receipt => receipt != currentSwitch).ToArray();
        var fallbackLane = Status.Fallback.Lane;
        var firstCandidate = Status.Fallback.EarlierRoute;
        // Only routes whose provider was relabelled are kept, because their raw provider and model
        // would otherwise be hidden. A null provider, an ambiguous label or no label yields the
        // raw id and the route is dropped.
        var routeIdentifiers = new (string Label, string? Lane, string? Provider, string? Model)[]
            {
                ("Starting model", Status.StartingLane?.Name, Status.StartingLane?.Provider, Status.StartingModel),
                ("Selected route", Status.SelectedRoute?.Lane, Status.SelectedRoute?.Provider, Status.SelectedRoute?.Model),
                ("Fallback", fallbackLane?.Name, fallbackLane?.Provider, fallbackLane?.Model),
                ("First fallback candidate", firstCandidate?.Name, firstCandidate?.Provider, firstCandidate?.Model),
                ("Switch target", currentSwitch?.LaneName, currentSwitch?.Provider, currentSwitch?.Model),
                ("Provider-reported route", Status.ReportedRoute?.Lane, Status.ReportedRoute?.Provider, Status.ReportedRoute?.Model)
            }
            .Where(route => route.Model is not null && DisplayProvider(route.Lane, route.Provider) != route.Provider)
            .ToArray();

        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "sess-route-status");

        builder.OpenElement(2, "summary");
        builder.AddAttribute(3, "title", "Abliterated fallback · " + FallbackLabel);
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "sess-route-status__fallback");
        builder.AddMarkupContent(6, "Abliterated fallback · ");
        builder.OpenElement(7, "strong");
        builder.AddContent(8, FallbackLabel);
        builder.CloseElement();
        builder.CloseElement();

        if (Status.SelectedRoute is { } selected)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "sess-route-status__selected");
            // When nothing is running the text tells a saved route (no provider yet) apart from
            // the last route actually selected.
            builder.AddContent(11, Status.IsRunning
                ? "Selected route"
                : selected.Provider is null ? "Saved route" : "Last selected route");
            builder.AddMarkupContent(12, " · ");
            builder.AddContent(13, DisplayRoute(selected.Lane, selected.Provider, selected.Model));
            builder.CloseElement();
        }

        if (LocalInferenceOnly)
            builder.AddMarkupContent(14, "<span class=\"sess-route-status__selected\">Local inference only · On</span>");

        // A switch request in flight replaces the latest switch status in the summary.
        if (SubmittingRouteSwitch)
        {
            builder.AddMarkupContent(15, "<span class=\"sess-route-status__selected\" role=\"status\">Requesting switch…</span>");
        }
        else if (currentSwitch is not null)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "sess-route-status__selected");
            builder.AddAttribute(18, "role", "status");
            builder.AddContent(19, SwitchLabel(currentSwitch.Status));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n    ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "sess-route-status__body");

        // The heading reflects whether the run starts with the user's own choice or a default
        // starting model.
        if (!string.IsNullOrEmpty(Status.StartingModel))
        {
            builder.OpenElement(23, "p");
            builder.OpenElement(24, "strong");
            builder.AddContent(25, ManualStart ? "Starts with your choice" : "Starting model");
            builder.CloseElement();
            builder.AddMarkupContent(26, " · ");
            builder.AddContent(27, DisplayRoute(Status.StartingLane?.Name, Status.StartingLane?.Provider, Status.StartingModel));
            builder.CloseElement();
        }

        if (Status.IsRunning && Status.SelectedRoute is null)
            builder.AddMarkupContent(28, "<p>Route selection pending.</p>");

        builder.OpenElement(29, "p");
        builder.AddContent(30, Status.Fallback.Explanation);
        builder.CloseElement();

        // Every fallback detail below needs a configured lane; without one only the explanation
        // above is shown.
        if (Status.Fallback is { Lane: { } lane } fallback)
        {
            if (fallback.EarlierRoute is { } earlier)
            {
                builder.OpenElement(31, "p");
                builder.AddMarkupContent(32, "<strong>Configured order starts with</strong> · ");
                builder.AddContent(33, DisplayRoute(earlier.Name, earlier.Provider, earlier.Model));
                builder.CloseElement();
                builder.AddMarkupContent(34, "\n                ");
                builder.AddMarkupContent(35, "<p>Earlier attempts may use up the lane limit.</p>");
            }

            builder.OpenElement(36, "p");
            builder.AddMarkupContent(37, "<strong>Fallback inference</strong> · ");
            builder.AddContent(38, RouteLocation(lane.ModelLocation));
            builder.CloseElement();

            // Shown when local-only is on but the fallback lane has no matching local route,
            // meaning the fallback is not used.
            if (LocalInferenceOnly && !HasLocalProof(lane))
                builder.AddMarkupContent(39, "<p>The fallback is held without verified local inference.</p>");

            builder.OpenElement(40, "p");
            builder.AddMarkupContent(41, "<strong>Classification</strong> · ");
            builder.AddContent(42, fallback.ClassificationEvidence);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(fallback.ArtifactDigest))
            {
                builder.OpenElement(43, "p");
                builder.AddMarkupContent(44, "<strong>Artifact</strong> · ");
                builder.OpenElement(45, "code");
                builder.AddContent(46, fallback.ArtifactDigest);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The datetime attribute carries the round-trip "O" form, and the visible text is the
            // local time in the current culture's short "g" pattern.
            if (fallback.CheckedAt is { } checkedAt)
            {
                builder.OpenElement(47, "p");
                builder.AddMarkupContent(48, "<strong>Inventory checked</strong> · ");
                builder.OpenElement(49, "time");
                builder.AddAttribute(50, "datetime", checkedAt.ToString("O"));
                builder.AddContent(51, checkedAt.LocalDateTime.ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        if (Status.SelectedRoute is { } selectedRoute)
        {
            builder.OpenElement(52, "p");
            builder.AddMarkupContent(53, "<strong>Selected route inference</strong> · ");
            builder.AddContent(54, RouteLocation(selectedRoute.Location));
            builder.CloseElement();
        }

        if (currentSwitch is not null)
        {
            builder.OpenElement(55, "p");
            builder.OpenElement(56, "strong");
            builder.AddContent(57, SwitchLabel(currentSwitch.Status));
            builder.CloseElement();
            builder.AddMarkupContent(58, " · ");
            builder.AddContent(59, DisplayRoute(currentSwitch.LaneName, currentSwitch.Provider, currentSwitch.Model));
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(currentSwitch.Reason))
            {
                builder.OpenElement(60, "p");
                builder.AddContent(61, currentSwitch.Reason);
                builder.CloseElement();
            }
        }

        if (switchHistory.Length > 0)
        {
            builder.OpenElement(62, "details");
            builder.AddMarkupContent(63, "<summary>Switch history</summary>\n                ");
            builder.OpenElement(64, "ol");
            builder.AddAttribute(65, "aria-label", "Switch history");
            foreach (var receipt in switchHistory)
            {
                builder.OpenElement(66, "li");
                builder.AddContent(67, SwitchLabel(receipt.Status));
                builder.AddMarkupContent(68, " · ");
                builder.AddContent(69, RouteName(receipt.Provider, receipt.Model));
                builder.AddContent(70, " ");
                builder.AddContent(71, receipt.Reason);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Status.ReportedRoute is { } reported)
        {
            builder.OpenElement(72, "p");
            builder.AddMarkupContent(73, "<strong>Last provider-reported model</strong> · ");
            builder.AddContent(74, DisplayRoute(reported.Lane, reported.Provider, reported.Model));
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n            ");
            builder.OpenElement(76, "p");
            builder.AddMarkupContent(77, "<strong>Reported route inference</strong> · ");
            builder.AddContent(78, RouteLocation(reported.Location));
            builder.CloseElement();
        }

        if (Status.HasRun)
        {
            builder.OpenElement(79, "p");
            builder.AddMarkupContent(80, "<strong>Reported cost</strong> · ");
            // Invariant culture with up to 28 optional decimals prints values without trailing
            // zeros or exponent notation, e.g. 0.0025 becomes "0.0025 USD" and 2 becomes "2 USD".
            builder.AddContent(81, Status.ReportedCostUsd is { } cost
                ? cost.ToString("0.############################", CultureInfo.InvariantCulture) + " USD"
                : "Unknown");
            builder.CloseElement();
        }

        // A single entry would only repeat the selected route, so the list needs at least two.
        if (Status.RouteHistory.Count > 1)
        {
            builder.OpenElement(82, "details");
            builder.AddMarkupContent(83, "<summary>Recent route selections</summary>\n                ");
            builder.OpenElement(84, "ol");
            builder.AddAttribute(85, "aria-label", "Recent route selections");
            foreach (var route in Status.RouteHistory)
            {
                builder.OpenElement(86, "li");
                builder.AddContent(87, RouteName(route.Provider, route.Model));
                builder.AddMarkupContent(88, " · ");
                builder.AddContent(89, RouteLocation(route.Location));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (routeIdentifiers.Length > 0)
        {
            builder.OpenElement(90, "details");
            builder.AddMarkupContent(91, "<summary>Route identifiers</summary>");
            foreach (var identifier in routeIdentifiers)
            {
                builder.OpenElement(92, "p");
                builder.OpenElement(93, "strong");
                builder.AddContent(94, identifier.Label);
                builder.CloseElement();
                builder.AddMarkupContent(95, " · ");
                builder.OpenElement(96, "code");
                // The Where above guarantees a non-null model for every entry here.
                builder.AddContent(97, RouteName(identifier.Provider, identifier.Model!));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The toggle needs both a session copy and a catalog to save through.
        if (_destination is { } destination && SessionCatalog is not null)
        {
            builder.OpenElement(98, "label");
            builder.AddAttribute(99, "class", "sc-toggle");
            builder.OpenElement(100, "input");
            builder.AddAttribute(101, "type", "checkbox");
            builder.AddAttribute(102, "aria-describedby", "local-inference-hint");
            builder.AddAttribute(103, "disabled", DestinationDisabled);
            builder.AddAttribute(104, "checked", BindConverter.FormatValue(destination.LocalInferenceOnly));
            // The binder passes the parsed checkbox value to the save; skipped or rejected changes
            // are reverted by the next render from the stored value.
            builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(
                this,
                (bool value) => SaveLocalInferenceOnlyAsync(value),
                destination.LocalInferenceOnly));
            // Marks "checked" as changed by the event, so the diff compares against the value the
            // browser set and restores it if the stored flag is unchanged.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(106, "\n                <span class=\"sc-toggle__track\" aria-hidden=\"true\"></span>");
            builder.AddMarkupContent(107, "<span>Local inference only</span>");
            builder.CloseElement();

            builder.AddMarkupContent(108, "\n            ");
            builder.OpenElement(109, "p");
            builder.AddAttribute(110, "id", "local-inference-hint");
            builder.AddAttribute(111, "class", "sc-muted");
            builder.AddContent(112, destination.LocalInferenceOnly
                ? "New deliveries need a verified model on this device or a private-network inference server. Cloud, CLI, and unknown routes are held."
                : "Turn on to require a verified local model for this task and its delegated tasks.");
            builder.AddMarkupContent(113, "\n                A local CLI can still use a cloud model.\n            ");
            builder.CloseElement();

            if (destination.InheritedLocalInferenceOnly)
                builder.AddMarkupContent(114, "<p>Inherited from the parent task.</p>");

            if (ComparisonInProgress)
                builder.AddMarkupContent(115, "<p>Change this setting after the model comparison finishes.</p>");

            // When the parent tracks saves through BeginDestinationSave it shows its own progress,
            // so this message appears only without that callback.
            if (_savingDestination && BeginDestinationSave is null)
                builder.AddMarkupContent(116, "<p role=\"status\">Saving inference setting…</p>");

            if (_destinationError is { } error)
            {
                builder.OpenElement(117, "p");
                builder.AddAttribute(118, "role", "alert");
                builder.AddContent(119, error);
                builder.CloseElement();
            }
        }

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "sess-route-status__actions");
        // The button appears only when the parent handles model choice; the two settings links are
        // always shown.
        if (OnChooseModel.HasDelegate)
        {
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "class", "sc-btn sc-btn--sm");
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnChooseModel));
            builder.AddContent(126, "Model choices");
            builder.CloseElement();
        }
        builder.AddMarkupContent(127, "<a href=\"/settings?open=local-models\">Local model settings</a>\n            ");
        builder.AddMarkupContent(128, "<a href=\"/settings?open=fallback\">Handoff settings</a>");
        builder.CloseElement();

        // Closes the body div and then the outer details element opened at the start.
        builder.CloseElement();
        builder.CloseElement();
    }
}
