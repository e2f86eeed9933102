using MileVan.App.Components.Chat;
using MileVan.App.Components.Shared;
using MileVan.Hosting;
using SydeTor.Agent.Communication;
using SydeTor.Chat.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Coding.Routing;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    // Starting-route controls for the next message: provider, model, refresh, current-run switch,
    // plan mode and follow-up delivery.
    private RenderFragment RoutePickerControls(
        ConversationRunner routePickerRunner,
        int routePickerGeneration,
        string routePickerLaneName,
        CodingLane? routePickerLane,
        string? routePickerModel,
        long routePreferenceRevision,
        bool routePreferenceBusy,
        string? routeSwitchTurnId) => builder =>
    {
        builder.AddMarkupContent(0, "<label class=\"sess-lane-label\" for=\"session-lane\">Provider</label>\n");
        builder.OpenElement(1, "select");
        builder.AddAttribute(2, "id", "session-lane");
        builder.AddAttribute(3, "class", "sess-lane-select");
        builder.AddAttribute(4, "aria-label", "Provider for next message");
        builder.AddAttribute(5, "value", _lane);
        builder.AddAttribute(6, "disabled", routePreferenceBusy);
        // Runner, generation and revision are captured when this fragment is built, so a change
        // event carries the route state the user saw, not whatever the fields hold when the event
        // fires.
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => ChangeStartingRouteAsync(routePickerRunner, routePickerGeneration,
                () => OnLaneChanged(e, routePreferenceRevision))));
        foreach (var lane in CodingLaneSelections.ForPicker(Lanes, _lane))
        {
            // Options reuse sequence numbers 8–11 on every pass and are matched by position, since
            // they have no key.
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", lane.Name);
            // Each option also marks itself selected, so the shown provider matches _lane even
            // when the select's value is applied before its options exist.
            builder.AddAttribute(10, "selected", lane.Name == _lane);
            builder.AddContent(11, lane.SelectionLabel);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenComponent<ModelPicker>(13);
        builder.AddComponentParameter(14, "OpenAbove", true);
        builder.AddComponentParameter(15, "Value", routePickerModel);
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this,
            model => ChangeStartingRouteAsync(routePickerRunner, routePickerGeneration,
                () => SaveModelAsync(routePickerLaneName, model, routePreferenceRevision))));
        builder.AddComponentParameter(17, "Models", ModelChoices);
        builder.AddComponentParameter(18, "Disabled", _modelsLoading | routePreferenceBusy);
        // Keying the picker by provider makes Blazor discard and recreate it when the provider
        // changes, so no picker state carries over from the previous provider's models.
        builder.SetKey(_lane);
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "sess-btn");
        // Only model loading disables refresh; a busy route preference does not.
        builder.AddAttribute(23, "disabled", _modelsLoading);
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshModelsAsync));
        builder.AddAttribute(25, "aria-label", "Refresh models");
        builder.AddContent(26, "Refresh models");
        builder.CloseElement();

        // The pattern copies both values into non-null locals, which the title, the enabled check
        // and the click handler then share.
        if (routeSwitchTurnId is { } turnId && routePickerLane is { } switchLane)
        {
            builder.AddMarkupContent(27, "<span class=\"sess-muted\">Model choices set the next message.</span>\n");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "sess-btn");
            builder.AddAttribute(31, "title", $"Request {switchLane.Provider} / {routePickerModel} for this run");
            // Whether the button is enabled is decided at render time from the same captured
            // values the click handler passes on.
            builder.AddAttribute(32, "disabled",
                !CanRequestRouteSwitch(routePickerRunner, routePickerGeneration, turnId, switchLane, routePickerModel));
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => SwitchCurrentRouteAsync(routePickerRunner, routePickerGeneration, turnId, switchLane, routePickerModel)));
            builder.AddContent(34, "Switch current run");
            builder.CloseElement();
        }

        if (_session?.Selection?.UserSelected ?? false)
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "sess-muted");
            builder.AddAttribute(37, "title",
                "Messages start with your choice. If it refuses, handoff follows your settings. Use /auto to let "
                + DesktopHost.ApplicationTitle + " choose the starting model.");
            builder.AddContent(38, "Starts with your choice");
            builder.CloseElement();
        }

        if (_modelSource != null)
        {
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "sess-muted");
            builder.AddContent(41, _modelSource);
            builder.CloseElement();
        }

        if (_modelsLoading)
            builder.AddMarkupContent(42, "<span class=\"sess-muted\" role=\"status\">Loading models…</span>");

        if (_modelError != null)
        {
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "sess-muted");
            builder.AddAttribute(45, "title", _modelError);
            builder.AddContent(46, "Model list unavailable; custom IDs still work.");
            builder.CloseElement();
        }

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "type", "button");
        builder.AddAttribute(49, "class", "sess-btn " + (_runner.PlanMode ? "sess-btn--active" : ""));
        builder.AddAttribute(50, "aria-pressed", _runner.PlanMode ? "true" : "false");
        builder.AddAttribute(51, "title", "Investigate read-only and propose a plan before changing anything");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlanMode));
        builder.AddContent(53, "Plan first");
        builder.CloseElement();

        // Follow-up delivery matters only while work is running or a goal is unfinished. The
        // "queue" label then reads as the goal inbox.
        if (_runner.IsRunning || _runner.HasUnfinishedGoal)
        {
            builder.OpenElement(54, "select");
            builder.AddAttribute(55, "class", "sess-lane-select");
            builder.AddAttribute(56, "aria-label", "Follow-up delivery");
            builder.AddAttribute(57, "value", BindConverter.FormatValue(_sendMode));
            builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this,
                value => _sendMode = value, _sendMode));
            // Tells the renderer that onchange updates "value", so the select's DOM value and
            // _sendMode stay in step.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value", "queue");
            builder.AddContent(61, _runner.HasUnfinishedGoal ? "Send to agent inbox" : "Queue after current work");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n");
            builder.OpenElement(63, "option");
            builder.AddAttribute(64, "value", "steer");
            builder.AddContent(65, "Interrupt and steer now");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (UsesGoalInbox)
        {
            builder.OpenElement(66, "select");
            builder.AddAttribute(67, "class", "sess-lane-select");
            builder.AddAttribute(68, "aria-label", "Goal message kind");
            builder.AddAttribute(69, "value", BindConverter.FormatValue(_goalMessageKind));
            builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder<GoalMessageKind>(this,
                value => _goalMessageKind = value, _goalMessageKind));
            builder.SetUpdatesAttributeName("value");
            foreach (var kind in Enum.GetValues<GoalMessageKind>())
            {
                builder.OpenElement(71, "option");
                // The option value is the enum member's name, which the typed binder converts back
                // to a GoalMessageKind on change.
                builder.AddAttribute(72, "value", kind);
                builder.AddContent(73, kind);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    };

    private RenderFragment ModelFavoriteControls(
        ConversationRunner routePickerRunner,
        int routePickerGeneration,
        long routePreferenceRevision,
        bool routePreferenceBusy) => builder =>
    {
        builder.OpenComponent<ChatModelFavorites>(0);
        builder.AddComponentParameter(1, "Current", CurrentModelFavorite);
        builder.AddComponentParameter(2, "Favorites", _modelFavorites);
        builder.AddComponentParameter(3, "OnChange",
            EventCallback.Factory.Create<ModelFavoriteChange>(this, ChangeModelFavoriteAsync));
        builder.AddComponentParameter(4, "OnSelect", EventCallback.Factory.Create<ModelFavorite>(this,
            favorite => ChangeStartingRouteAsync(routePickerRunner, routePickerGeneration,
                () => SelectModelFavoriteAsync(favorite, routePreferenceRevision))));
        builder.AddComponentParameter(5, "IsAvailable", new Func<ModelFavorite, bool>(FavoriteAvailable));
        // Favorites are locked while models load, a favorite change is pending, or a route
        // preference is busy.
        builder.AddComponentParameter(6, "Disabled", (_modelsLoading || _favoriteBusy) | routePreferenceBusy);
        builder.AddComponentParameter(7, "Error", _favoriteError);
        builder.CloseComponent();
    };

    private RenderFragment<ChangedFile> LocalChangeReviewTemplate(
        ConversationRunner reviewRunner,
        string reviewTask,
        ReviewReviewerChoices reviewPicks,
        CodingRouteStatusSnapshot taskRoutes) => file => builder =>
    {
        builder.OpenComponent<LocalChangeReview>(0);
        builder.AddComponentParameter(1, "Runner", reviewRunner);
        builder.AddComponentParameter(2, "File", file);
        builder.AddComponentParameter(3, "RefreshToken", _changesReviewRefresh);
        builder.AddComponentParameter(4, "ReviewerWorkspace", App.Workspace);
        builder.AddComponentParameter(5, "WorkingRoutes", taskRoutes);
        builder.AddComponentParameter(6, "ReviewerChoices", reviewPicks);
        builder.AddComponentParameter(7, "ReviewerChoicesChanged", EventCallback.Factory.Create<ReviewReviewerChoices>(this,
            choices => ChangeReviewers(reviewRunner, reviewTask, reviewPicks, choices)));
        builder.AddComponentParameter(8, "OnReviewCompleted", EventCallback.Factory.Create(this, () =>
        {
            // Only a review from the page's current runner refreshes the review budget. One that
            // finishes after the runner was replaced is ignored.
            if (ReferenceEquals(reviewRunner, _runner))
                _reviewBudgetRefresh++;
        }));
        builder.AddComponentParameter(9, "ReviewStartBlockedReason",
            DestinationDeliveryBlocked ? "Wait for the inference setting to be confirmed." : null);
        builder.AddComponentParameter(10, "OnApplied", EventCallback.Factory.Create(this, () => { _refreshToken++; }));
        // Keying by runner and path gives each file under each runner its own component instance.
        // Without it, a review could be reused across runners or files in the list.
        builder.SetKey((reviewRunner, file.Path));
        builder.CloseComponent();
    };
}
