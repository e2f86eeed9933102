/*
 * Builds the Blazor render tree for the session page's transcript area and its message composer,
 * using a nested scope that reads page state through Owner along with values captured for this
 * render (activity flags, goal state, proposal and context ids, route picker values).
 * RenderTranscript emits an optional welcome panel, the keyed transcript, then either an inline
 * activity panel or a working spinner, then every notice. RenderComposer emits the chat composer
 * and passes RenderComposerToolbar as its toolbar, which in turn nests the model picker with its
 * own child fragments. Each call site uses a fixed sequence number so Blazor can match frames
 * between renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Chat;
using MileVan.App.Components.Shared;
using MileVan.Hosting;
using SydeTor.Abstractions.Collaboration;
using SydeTor.Chat.Components;
using SydeTor.Coding.Permissions;

namespace MileVan.App.Components.Pages;

public partial class Session
{
    // State captured while rendering the page, shared by the transcript and composer fragments.
    private sealed partial class RenderScope
    {
        internal void RenderTranscript(RenderTreeBuilder builder)
        {
            // The entries list is read once so the empty check, the recovery lookup and the
            // transcript parameter all see the same list.
            var entries = Owner._runner.Entries;
            // The welcome panel appears only when there are neither entries nor notes, and the
            // transcript is still rendered right after it.
            if (entries.Count == 0 && Owner._notes.Count == 0)
            {
                builder.OpenComponent<SessionWelcome>(252);
                builder.AddComponentParameter(253, "HasProject", Owner.App.HasProject);
                builder.AddComponentParameter(254, "OnChoose", EventCallback.Factory.Create<string>(Owner, Owner.UseExampleAsync));
                builder.CloseComponent();
            }
            // Recomputed on each render from the current entries and running state, before the
            // transcript receives its entries.
            Owner._recoveryNoticeId = FindRecoveryNotice(entries, Owner._runner.IsRunning);
            builder.OpenComponent<SessionTranscript>(255);
            builder.AddComponentParameter(256, "Entries", entries);
            // Each entry is drawn by the owner's RenderEntry method, passed in as a templated
            // fragment.
            builder.AddComponentParameter(257, "EntryContent", new RenderFragment<TranscriptEntry>(Owner.RenderEntry));
            // Keying on the session id makes Blazor build a new transcript instance when the
            // session changes, instead of reusing one with the previous session's internal state.
            builder.SetKey(Owner._session.Id);
            builder.CloseComponent();
            // The full activity panel is shown inline only when activity is visible and not
            // pinned. Otherwise, if work is busy and ShowWorkingIndicator agrees, a lighter
            // spinner line is drawn instead.
            if (showActivity && !pinActivity)
            {
                builder.OpenComponent<SessionActivity>(258);
                builder.AddComponentParameter(259, "Inline", true);
                builder.AddComponentParameter(260, "ShowUpdatePreview", useGoalState);
                builder.AddComponentParameter(261, "Activity", activity);
                builder.AddComponentParameter(262, "Plan", Owner._runner.Plan);
                builder.AddComponentParameter(263, "LiveFiles", Owner._runner.LiveFiles);
                builder.AddComponentParameter(264, "CompletedTools", Owner._runner.CompletedToolCalls);
                // The model shown falls back in order: the active phase model, then the live model
                // display, then the owner's configured model.
                builder.AddComponentParameter(265, "ModelName", Owner._runner.ActivePhaseModel ?? Owner._runner.LiveModelDisplay ?? Owner._model);
                builder.AddComponentParameter(266, "ReportedCostUsd", Owner._runner.ReportedCostUsd);
                builder.AddComponentParameter(267, "Elapsed", Owner._runner.Elapsed);
                builder.AddComponentParameter(268, "OnOpenFile", EventCallback.Factory.Create<string>(Owner, Owner.OpenArtifact));
                builder.AddComponentParameter(269, "OnOpenChanges", EventCallback.Factory.Create(Owner, Owner.ToggleChanges));
                // The review and inbox links are only built when goal state is in use and a goal
                // exists; in every other case the activity component receives null.
                builder.AddComponentParameter(270, "ReviewUrl",
                    useGoalState && Owner._runner.Goal is { } reviewGoal ? $"/goals/{reviewGoal.Id:D}/progress" : null);
                builder.AddComponentParameter(271, "InboxUrl",
                    useGoalState && Owner._runner.Goal is { } inboxGoal ? $"/goals/{inboxGoal.Id:D}" : null);
                builder.AddComponentParameter(272, "Controls", activityControls);
                builder.CloseComponent();
            }
            else if (activity.Busy && ShowWorkingIndicator(entries))
            {
                builder.OpenElement(273, "div");
                builder.AddAttribute(274, "class", "sess-working");
                builder.AddMarkupContent(275, "<span class=\"sc-spinner\"></span> ");
                // Shows the local runtime status when one is set, else a generic working label.
                builder.AddContent(276, Owner._localRuntimeStatus ?? "Working…");
                builder.CloseElement();
            }
            // Notices always come after the transcript and activity output, each keyed by its id
            // so Blazor keeps the right component for each notice when the list changes.
            foreach (var note in Owner._notes)
            {
                builder.OpenComponent<ChatNotice>(277);
                builder.AddComponentParameter(278, "Kind", note.Kind);
                builder.AddComponentParameter(279, "Text", note.Text);
                builder.AddComponentParameter(280, "Details", note.Details);
                builder.SetKey(note.Id);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Forwards the proposal id captured for this render, so the approval targets the plan that
        /// was on screen.
        /// </summary>
        internal Task ApprovePlanAsync() => Owner.ApprovePlanAsync(proposalId);

        /// <summary>
        /// Checks the context source captured at render time against the owner's current one.
        /// </summary>
        internal bool IsContextSourceCurrent() => Owner.IsCurrentContextSource(contextSource);

        internal void RenderComposer(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ChatComposer>(441);
            builder.AddComponentParameter(442, "Compact", true);
            builder.AddComponentParameter(443, "HasAttachments", Owner._attachments.Count > 0);
            // The whole composer is disabled when delivery to the destination is blocked.
            // SendDisabled only blocks sending, while attachments are busy or a side-by-side
            // comparison is running; a missing comparison counts as not running.
            builder.AddComponentParameter(444, "Disabled", Owner.DestinationDeliveryBlocked);
            builder.AddComponentParameter(445, "SendDisabled", Owner._attachmentsBusy || (Owner._sideBySide?.IsRunning ?? false));
            builder.AddComponentParameter(446, "Value", Owner._draft);
            builder.AddComponentParameter(447, "ValueChanged", EventCallback.Factory.Create<string>(Owner, Owner.OnDraftChanged));
            // The first matching case wins: waiting for goal input, then goal inbox, then running,
            // then project, then the generic prompt. For example, a running session with _sendMode
            // "steer" gets "Correct the current task…", and any other mode value gets "Queue a
            // follow-up…".
            builder.AddComponentParameter(448, "Placeholder",
                Owner.WaitingForGoalInput ? "Reply to answer and continue this goal…"
                : Owner.UsesGoalInbox ? "Send an idea or question to this agent…"
                : Owner._runner.IsRunning ? (Owner._sendMode == "steer" ? "Correct the current task…" : "Queue a follow-up…")
                : Owner.App.HasProject ? $"Ask {DesktopHost.ApplicationTitle} to work on this project"
                : $"Ask {DesktopHost.ApplicationTitle} anything");
            builder.AddComponentParameter(449, "IsRunning", Owner._runner.IsRunning);
            builder.AddComponentParameter(450, "ShowSendWhileRunning", true);
            // Follows the same order of cases as the placeholder, so the label and the hint always
            // describe the same action.
            builder.AddComponentParameter(451, "SendLabel",
                Owner.WaitingForGoalInput ? "Reply & continue"
                : Owner.UsesGoalInbox ? "Send to agent inbox"
                : Owner._runner.IsRunning ? (Owner._sendMode == "steer" ? "Steer now" : "Queue")
                : "Send");
            builder.AddComponentParameter(452, "OnSend", EventCallback.Factory.Create<string>(Owner, Owner.OnSendAsync));
            builder.AddComponentParameter(453, "OnSendDraft", EventCallback.Factory.Create<string>(Owner, Owner.ContextDraftSend));
            builder.AddComponentParameter(454, "OnStop", EventCallback.Factory.Create(Owner, Owner.StopAsync));
            builder.AddComponentParameter(455, "SlashCommands", Owner.SlashCommands);
            builder.AddAttribute(456, "Toolbar", new RenderFragment(RenderComposerToolbar));
            // Stores the rendered composer instance on the owner; like any Blazor reference, it is
            // only set once the component has rendered.
            builder.AddComponentReferenceCapture(588, value => Owner._composer = (ChatComposer)value);
            builder.CloseComponent();
        }

        internal void RenderComposerToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(457, "button");
            builder.AddAttribute(458, "type", "button");
            builder.AddAttribute(459, "class", "sess-composer-icon");
            builder.AddAttribute(460, "title", "Attach files (or paste / drop files)");
            builder.AddAttribute(461, "aria-label", "Attach files");
            builder.AddAttribute(462, "disabled", Owner._attachmentsBusy);
            // The lambda returns the pick task, so the event callback awaits the file picker
            // before the owner re-renders.
            builder.AddAttribute(463, "onclick", EventCallback.Factory.Create<MouseEventArgs>(Owner, () => Owner._attachmentIntake.PickAsync()));
            builder.AddContent(464, "+");
            builder.CloseElement();
            var mode = Owner.App.Preferences.Current.Mode;
            builder.OpenElement(465, "button");
            builder.AddAttribute(466, "type", "button");
            // Any mode other than Auto adds the "on" modifier, marking that approvals are active.
            builder.AddAttribute(467, "class", "sess-approval " + (mode == CodingPermissionMode.Auto ? "" : "sess-approval--on"));
            builder.AddAttribute(468, "onclick", EventCallback.Factory.Create<MouseEventArgs>(Owner, Owner.CyclePermissionMode));
            builder.AddAttribute(469, "title", Settings.ModeNote(mode) + " Click to change; allow and deny rules are in Settings.");
            // Modes not listed here, Auto included, show "Auto".
            builder.AddContent(470, mode switch
            {
                CodingPermissionMode.AskRisky => "Ask risky",
                CodingPermissionMode.Ask => "Ask",
                _ => "Auto",
            });
            builder.CloseElement();
            builder.AddMarkupContent(471, "\n                        ");
            builder.OpenElement(472, "button");
            builder.AddAttribute(473, "type", "button");
            builder.AddAttribute(474, "class", "sess-btn " + (Owner._sideBySide is not null ? "sess-btn--active" : ""));
            builder.AddAttribute(475, "title", "Compare the same prompt in two live panes");
            // Comparison can't start when the current runner can't receive messages, while it is
            // running, or while a comparison is already in progress.
            builder.AddAttribute(476, "disabled", !Owner.CanDeliverTo(Owner._runner) || Owner._runner.IsRunning || Owner.ComparisonInProgress);
            builder.AddAttribute(477, "onclick", EventCallback.Factory.Create<MouseEventArgs>(Owner, Owner.OpenSideBySide));
            builder.AddContent(478, "Side by side");
            builder.CloseElement();
            builder.AddMarkupContent(479, "\n                        ");
            builder.OpenComponent<ComposerModelPicker>(480);
            builder.AddComponentParameter(481, "Model", routePickerModel);
            // Model changes go through ChangeRouteAsync below, which uses the runner and
            // generation captured for this render.
            builder.AddComponentParameter(482, "ModelChanged", EventCallback.Factory.Create<string>(Owner, ChangeRouteAsync));
            builder.AddComponentParameter(483, "Lane", routePickerLane);
            builder.AddComponentParameter(484, "Workspace", Owner.App.Workspace);
            // The picker is locked while models load, while a favorite change is in progress, or
            // when delivery is blocked.
            builder.AddComponentParameter(485, "Disabled", Owner._modelsLoading || Owner._favoriteBusy || Owner.DestinationDeliveryBlocked);
            builder.AddComponentParameter(486, "CatalogEfforts", Owner._catalogEfforts);
            builder.AddComponentParameter(487, "AssistanceSummary", Owner._session?.Assistance.Summary);
            builder.AddComponentParameter(488, "OnOpening", EventCallback.Factory.Create(Owner, Owner.LoadModelFavoritesAsync));
            builder.AddAttribute(489, "ChildContent", new RenderFragment(RenderModelPickerContent));
            builder.AddAttribute(564, "FavoriteControls", new RenderFragment(RenderFavoriteControls));
            builder.AddAttribute(573, "AssistanceControls", new RenderFragment(assistance =>
            {
                assistance.OpenComponent<ChatAssistanceControl>(574);
                // With no session, the control gets revision 0 and default assistance options
                // rather than null.
                assistance.AddComponentParameter(575, "Revision", Owner._session?.AssistanceRevision ?? 0L);
                assistance.AddComponentParameter(576, "OnEditing", EventCallback.Factory.Create<long>(Owner, Owner.BeginAssistanceEdit));
                assistance.AddComponentParameter(577, "Value", Owner._session?.Assistance ?? new TurnAssistanceOptions());
                assistance.AddComponentParameter(578, "ValueChanged", EventCallback.Factory.Create<TurnAssistanceOptions>(Owner, Owner.SaveAssistanceAsync));
                assistance.AddComponentParameter(579, "Choices", Owner.AssistanceChoices);
                assistance.AddComponentParameter(580, "ReviewChoices", Owner.ReviewAssistanceChoices);
                assistance.AddComponentParameter(581, "OnOpening", EventCallback.Factory.Create(Owner, Owner.LoadAssistanceChoicesAsync));
                // Assistance settings can't be edited while a turn is running.
                assistance.AddComponentParameter(582, "Disabled", Owner._runner.IsRunning);
                // Keying on the session id resets the assistance control whenever the session
                // changes.
                assistance.SetKey(Owner.SessionId);
                assistance.CloseComponent();
            }));
            // Keeps the picker instance on the owner so page code can reach it after render.
            builder.AddComponentReferenceCapture(583, value => Owner._runtimeModelPicker = (ComposerModelPicker)value);
            builder.CloseComponent();
            builder.AddMarkupContent(584, "\n                        ");
            builder.OpenComponent<DictateButton>(585);
            // The dictation button finds its target by CSS selector, so it depends on the composer
            // input keeping this class.
            builder.AddComponentParameter(586, "TargetSelector", ".chat-composer__input");
            builder.AddComponentParameter(587, "Class", "sess-dictate");
            builder.CloseComponent();
        }

        /// <summary>
        /// Hands ChangeStartingRouteAsync the runner and generation captured at render, together
        /// with a deferred save of the model for this lane and preference revision. The save runs
        /// only if and when that method invokes it.
        /// </summary>
        internal Task ChangeRouteAsync(string model) =>
            Owner.ChangeStartingRouteAsync(routePickerRunner, routePickerGeneration,
                () => Owner.SaveModelAsync(routePickerLaneName, model, routePreferenceRevision));
    }
}
