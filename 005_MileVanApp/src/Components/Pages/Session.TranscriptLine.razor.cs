/*
 * Renders one transcript entry on the session page, choosing the view by the entry's runtime type.
 * User and assistant text become chat bubbles. Tool calls, permissions, questions and side-by-side
 * comparisons become cards. Notices and per-turn file-change rows with their undo dialog get their
 * own markup. Every row is keyed by its entry Id, so Blazor's diff keeps rows matched to entries
 * as the transcript grows or streams. At render time the fragment reads page state such as
 * _expanded, _undoPrompt, _undoBusy, _runner and _recoveryNoticeId, and its buttons send clicks
 * back to page handlers such as ToggleExpanded, PrepareUndoAsync, RunUndoAsync and OpenArtifact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Chat;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Chat.Components;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Files;

namespace MileVan.App.Components.Pages;

public partial class Session
{
    // MARK: - Transcript row rendering

    /// <summary>Renders one transcript entry. User / assistant rows go through the shared chat bubble; the rest keep their own components.</summary>
    private RenderFragment Line(TranscriptEntry entry) => __builder =>
    {
        // Case order matters: the guarded UserEntry and NoticeEntry cases must stay above their
        // unguarded forms, or the general case would take every entry of that type first. An entry
        // type with no case renders nothing. Sequence numbers are fixed per source position and
        // differ across branches, which the render tree diff relies on to match frames between
        // renders.
        switch (entry)
        {
            case UserEntry user when user.IsContinuation:
            {
                // A continuation shows only its first line until it is expanded.
                var lines = user.Text.Split('\n');
                // Expansion is tracked by entry Id in _expanded, not by position, so it stays with
                // the right row whatever its place in the list.
                var expanded = _expanded.Contains(user.Id);
                // || binds tighter than ?:, so the full text shows when expanded or when there is
                // nothing to hide. Example: "Continue\r\nwith step 2" while collapsed splits into
                // two lines and offers "Continue", because Trim drops the trailing \r.
                var offered = expanded || lines.Length <= 1 ? user.Text : lines[0].Trim();
                __builder.OpenComponent<ChatMessageBubble>(320);
                __builder.AddComponentParameter(321, "Role", "user");
                __builder.AddComponentParameter(322, "Markdown", offered);
                // The continuation flag lets the bubble style the row differently; Meta and the
                // title tooltip come from the same helpers that a normal user row uses.
                __builder.AddComponentParameter(323, "IsContinuation", true);
                __builder.AddComponentParameter(324, "Meta", UserMeta(user));
                __builder.AddComponentParameter(325, "title", AppNavigation.FullTime(user.AtUtc));
                __builder.AddAttribute(326, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // Only multi-line text gets a toggle, because a single line is already shown
                    // whole. The label flips between show more and show less by the same expanded
                    // flag that picks the text.
                    if (lines.Length > 1)
                    {
                        __builder2.OpenElement(327, "button");
                        __builder2.AddAttribute(328, "type", "button");
                        __builder2.AddAttribute(329, "class", "sess-more");
                        // Creating the callback with this component as receiver makes the page
                        // re-render after ToggleExpanded, which is what swaps the shown text.
                        __builder2.AddAttribute(330, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpanded(user.Id)));
                        __builder2.AddContent(331, expanded ? "show less" : "show more");
                        __builder2.CloseElement();
                    }
                }));
                __builder.SetKey(user.Id);
                __builder.CloseComponent();
                break;
            }
            // Any UserEntry that is not a continuation lands here, and its full text is always
            // shown.
            case UserEntry user:
            {
                // A bubble holds text and attachments only.
                __builder.OpenComponent<ChatMessageBubble>(332);
                __builder.AddComponentParameter(333, "Role", "user");
                __builder.AddComponentParameter(334, "Markdown", user.Text);
                __builder.AddComponentParameter(335, "Meta", UserMeta(user));
                __builder.AddComponentParameter(336, "title", AppNavigation.FullTime(user.AtUtc));
                __builder.AddAttribute(337, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // Each attachment becomes a button. The foreach variable is fresh for each
                    // iteration, so every lambda opens its own file's LocalPath, while the label
                    // shows only FileName.
                    foreach (var file in user.Attachments)
                    {
                        __builder2.OpenElement(338, "button");
                        __builder2.AddAttribute(339, "type", "button");
                        __builder2.AddAttribute(340, "class", "sess-file-link");
                        __builder2.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArtifact(file.LocalPath)));
                        __builder2.AddContent(342, file.FileName);
                        __builder2.CloseElement();
                    }
                }));
                __builder.SetKey(user.Id);
                __builder.CloseComponent();
                break;
            }
            case AssistantEntry assistant:
            {
                // Key the reasoning block and the bubble by entry id, not position.
                var reasoning = assistant.Reasoning;
                // The reasoning block renders only when the user preference is on and reasoning
                // text exists. It sits before the answer bubble as a sibling in the same list.
                if (App.Preferences.Current.ShowReasoning && reasoning.Length > 0)
                {
                    __builder.OpenComponent<ReasoningBlock>(343);
                    __builder.AddComponentParameter(344, "Text", reasoning);
                    // Active only while streaming with no answer text yet, meaning reasoning is
                    // still arriving. Once the first answer character lands, it is no longer shown
                    // as active.
                    __builder.AddComponentParameter(345, "IsActive", assistant.IsStreaming && assistant.Text.Length == 0);
                    __builder.AddComponentParameter(346, "InitiallyExpanded", false);
                    // The -r suffix keeps this key apart from the bubble's key, which is the bare
                    // Id. Both are siblings here, and Blazor rejects duplicate sibling keys.
                    __builder.SetKey($"{assistant.Id}-r");
                    __builder.CloseComponent();
                }
                // A streaming entry gets a bubble even while its text is empty, so the streaming
                // state can show. A finished entry with empty text gets no bubble, and with
                // reasoning hidden or empty it renders nothing at all.
                if (assistant.Text.Length > 0 || assistant.IsStreaming)
                {
                    __builder.OpenComponent<ChatMessageBubble>(347);
                    __builder.AddComponentParameter(348, "Role", "assistant");
                    __builder.AddComponentParameter(349, "Markdown", assistant.Text);
                    __builder.AddComponentParameter(350, "IsStreaming", assistant.IsStreaming);
                    __builder.AddComponentParameter(351, "Meta", AssistantMeta(assistant));
                    __builder.AddComponentParameter(352, "title", AppNavigation.FullTime(assistant.AtUtc));
                    __builder.SetKey(assistant.Id);
                    __builder.CloseComponent();
                }
                break;
            }
            case ToolCallEntry tool:
                // The card and its file links share one keyed wrapper div, so they move together
                // when rows shift.
                __builder.OpenElement(353, "div");
                __builder.AddAttribute(354, "class", "sess-tool-entry");
                __builder.SetKey(tool.Id);
                __builder.OpenComponent<ToolCallCard>(355);
                __builder.AddComponentParameter(356, "ToolName", tool.ToolName);
                __builder.AddComponentParameter(357, "InputJson", tool.InputJson);
                __builder.AddComponentParameter(358, "Result", tool.Result);
                // MapState converts the entry's state into the value the card expects. With
                // AutoExpandErrors false, failed calls are not opened automatically.
                __builder.AddComponentParameter(359, "State", MapState(tool.State));
                __builder.AddComponentParameter(360, "AutoExpandErrors", false);
                __builder.AddComponentParameter(361, "Elapsed", tool.Elapsed);
                __builder.AddComponentParameter(362, "ProgressStatus", StepStatus(tool));
                __builder.AddComponentParameter(363, "ProgressFraction", StepFraction(tool));
                __builder.AddComponentParameter(364, "StartedAt", (DateTime?)StepStarted(tool));
                __builder.AddComponentParameter(365, "CancelRequested", StepCancelRequested(tool));
                // Cancelling goes back through CancelStep with this same entry, and
                // CancelRequested lets the card show that a cancel is pending.
                __builder.AddComponentParameter(366, "OnCancel", EventCallback.Factory.Create(this, () => CancelStep(tool)));
                __builder.AddAttribute(367, "HeaderActions", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<OpenInEditorButton>(368);
                    __builder2.AddComponentParameter(369, "Targets", EditorTargets(tool));
                    // _session may be null, and in that case the editor button receives a null
                    // repository root.
                    __builder2.AddComponentParameter(370, "RepositoryRoot", _session?.RepositoryRoot);
                    __builder2.CloseComponent();
                }));
                __builder.SetKey(tool.Id);
                __builder.CloseComponent();
                // The files this tool call touched, taken from its recorded input.
                foreach (var file in CodingFilePreviews.References(tool.InputJson))
                {
                    // One button per referenced path: the title holds the full path for hover and
                    // the label holds just the file name. For example, src/App/Program.cs shows as
                    // "Open Program.cs".
                    __builder.OpenElement(371, "button");
                    __builder.AddAttribute(372, "type", "button");
                    __builder.AddAttribute(373, "class", "sess-file-link");
                    __builder.AddAttribute(374, "title", file);
                    __builder.AddAttribute(375, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArtifact(file)));
                    __builder.AddContent(376, "Open ");
                    __builder.AddContent(377, System.IO.Path.GetFileName(file));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                break;
            // Only the notice whose Id equals _recoveryNoticeId takes this richer form; every
            // other notice falls to the plain case below.
            case NoticeEntry notice when notice.Id == _recoveryNoticeId:
            {
                // The recovery notice carries its own title and actions.
                var presentation = ChatNoticePresentation.Create(notice.Text, notice.Details);
                __builder.OpenComponent<ChatNotice>(378);
                __builder.AddComponentParameter(379, "Kind", "recovery");
                __builder.AddComponentParameter(380, "Title", RecoveryTitle(notice));
                __builder.AddComponentParameter(381, "Actions", RecoveryActions(notice));
                __builder.AddAttribute(382, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(383, presentation.Summary);
                    // The summary always shows, and the collapsible details block appears only
                    // when the presentation has non-blank details.
                    if (!string.IsNullOrWhiteSpace(presentation.Details))
                    {
                        __builder2.OpenElement(384, "details");
                        __builder2.AddAttribute(385, "class", "chat-notice__details");
                        // Markup content is inserted as raw HTML, so this summary tag becomes the
                        // clickable label of the details element.
                        __builder2.AddMarkupContent(386, "<summary>Details</summary>");
                        __builder2.OpenElement(387, "pre");
                        __builder2.AddContent(388, presentation.Details);
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                }));
                __builder.SetKey(notice.Id);
                __builder.CloseComponent();
                break;
            }
            case NoticeEntry notice:
                __builder.OpenComponent<ChatNotice>(389);
                // Plain notices pass their text and details to the component unchanged, with the
                // kind turned into a name by NoticeKindName.
                __builder.AddComponentParameter(390, "Kind", NoticeKindName(notice.Kind));
                __builder.AddComponentParameter(391, "Text", notice.Text);
                __builder.AddComponentParameter(392, "Details", notice.Details);
                __builder.SetKey(notice.Id);
                __builder.CloseComponent();
                break;
            case TurnChangesEntry changes:
            {
                // A turn's file changes as a whole. Restoring asks first and names
                // what it will touch.
                __builder.OpenElement(393, "div");
                __builder.AddAttribute(394, "class", "sess-turn-changes");
                __builder.SetKey(changes.Id);
                __builder.OpenElement(395, "span");
                __builder.AddAttribute(396, "class", "sess-muted");
                __builder.AddContent(397, FilesChangedLabel(changes));
                __builder.CloseElement();
                // An undone turn shows a marker and no button. Otherwise the Undo button shows
                // only while no undo prompt is open for this entry, because the dialog below takes
                // its place.
                if (changes.Undone)
                {
                    __builder.AddMarkupContent(398, "<span class=\"sess-muted\">· undone</span>");
                }
                else if (_undoPrompt?.EntryId != changes.Id)
                {
                    __builder.OpenElement(399, "button");
                    __builder.AddAttribute(400, "type", "button");
                    __builder.AddAttribute(401, "class", "sess-btn");
                    // Disabled while the runner is working or an undo is in flight. A null _runner
                    // counts as not running, because null == true is false.
                    __builder.AddAttribute(402, "disabled", _runner?.IsRunning == true || _undoBusy);
                    __builder.AddAttribute(403, "title", "Restore the files this turn changed");
                    // This click only starts preparation through PrepareUndoAsync; the dialog
                    // appears once _undoPrompt carries this entry's Id.
                    __builder.AddAttribute(404, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrepareUndoAsync(changes)));
                    __builder.AddContent(405, "Undo");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The dialog is a sibling placed after the row div, not inside it. Because
                // _undoPrompt is a single field, only the entry whose Id it names shows the
                // dialog.
                if (_undoPrompt is { } prompt && prompt.EntryId == changes.Id)
                {
                    __builder.OpenElement(406, "div");
                    __builder.AddAttribute(407, "class", "sess-undo");
                    __builder.AddAttribute(408, "role", "dialog");
                    __builder.AddAttribute(409, "aria-label", "Undo this turn's file changes");
                    __builder.OpenElement(410, "p");
                    __builder.AddContent(411, prompt.Preview.Summary);
                    __builder.CloseElement();
                    __builder.OpenElement(413, "ul");
                    __builder.AddAttribute(414, "class", "sess-undo__files");
                    // Lists the changes not already restored, capped at UndoListLimit. Example: 25
                    // changes with 3 already restored and a limit of 20 lists 20 paths, and the
                    // note below reads "and 2 more".
                    foreach (var change in prompt.Preview.Changes.Where(f => !prompt.Preview.AlreadyRestored.Contains(f.Path)).Take(UndoListLimit))
                    {
                        // Conflicted paths get a marking class and the "changed since this turn"
                        // suffix, so they stand out from plain restores.
                        var conflicted = prompt.Preview.Conflicts.Contains(change.Path);
                        __builder.OpenElement(415, "li");
                        __builder.AddAttribute(416, "class", conflicted ? "sess-undo__conflict" : "");
                        __builder.AddContent(417, UndoVerb(change));
                        __builder.AddContent(418, " ");
                        __builder.AddContent(419, change.Path);
                        __builder.AddContent(420, conflicted ? " (changed since this turn)" : "");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    // Uses the same arithmetic as the cap: the number of files still to restore
                    // beyond UndoListLimit.
                    if (prompt.Preview.Changes.Count - prompt.Preview.AlreadyRestored.Count > UndoListLimit)
                    {
                        __builder.OpenElement(421, "p");
                        __builder.AddAttribute(422, "class", "sess-muted");
                        __builder.AddContent(423, "and ");
                        __builder.AddContent(424, prompt.Preview.Changes.Count - prompt.Preview.AlreadyRestored.Count - UndoListLimit);
                        __builder.AddContent(425, " more");
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(426, "div");
                    __builder.AddAttribute(427, "class", "sess-undo__actions");
                    // With no conflicts, one primary button runs the undo in Fail mode. With any
                    // conflict, the user instead chooses between Skip ("Skip changed files") and
                    // Overwrite ("Undo anyway").
                    if (prompt.Preview.Conflicts.Count == 0)
                    {
                        __builder.OpenElement(428, "button");
                        __builder.AddAttribute(429, "type", "button");
                        __builder.AddAttribute(430, "class", "sess-btn sess-btn--primary");
                        // Every dialog button, Cancel included, is disabled while _undoBusy, so no
                        // second action can start during a running undo.
                        __builder.AddAttribute(431, "disabled", _undoBusy);
                        __builder.AddAttribute(432, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunUndoAsync(changes, TurnUndoConflictMode.Fail)));
                        __builder.AddContent(433, "Undo ");
                        // The count is the same not-yet-restored number, 22 in the example above,
                        // formatted by Files.
                        __builder.AddContent(434, Files(prompt.Preview.Changes.Count - prompt.Preview.AlreadyRestored.Count));
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(435, "button");
                        __builder.AddAttribute(436, "type", "button");
                        __builder.AddAttribute(437, "class", "sess-btn");
                        __builder.AddAttribute(438, "disabled", _undoBusy);
                        __builder.AddAttribute(439, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunUndoAsync(changes, TurnUndoConflictMode.Skip)));
                        __builder.AddContent(440, "Skip changed files");
                        __builder.CloseElement();
                        __builder.OpenElement(442, "button");
                        __builder.AddAttribute(443, "type", "button");
                        __builder.AddAttribute(444, "class", "sess-btn sess-btn--danger");
                        __builder.AddAttribute(445, "disabled", _undoBusy);
                        __builder.AddAttribute(446, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunUndoAsync(changes, TurnUndoConflictMode.Overwrite)));
                        __builder.AddContent(447, "Undo anyway");
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(448, "button");
                    __builder.AddAttribute(449, "type", "button");
                    __builder.AddAttribute(450, "class", "sess-btn");
                    __builder.AddAttribute(451, "disabled", _undoBusy);
                    // Cancel hands off to CancelUndo, and the page re-renders afterwards through
                    // the callback receiver.
                    __builder.AddAttribute(452, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelUndo));
                    __builder.AddContent(453, "Cancel");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                break;
            }
            case PermissionEntry permission:
            {
                __builder.OpenComponent<PermissionCard>(454);
                // Display values come from helper methods, and the decision goes back through
                // DecidePermission with this entry. The always-allow and change options depend on
                // CanGrantForConversation and CanChangePermission for this entry.
                __builder.AddComponentParameter(455, "Title", PermissionTitle(permission));
                __builder.AddComponentParameter(456, "Target", PermissionTarget(permission));
                __builder.AddComponentParameter(457, "Permissions", permission.Permissions);
                __builder.AddComponentParameter(458, "Decision", PermissionDecision(permission));
                __builder.AddComponentParameter(459, "OnDecide", EventCallback.Factory.Create<PermissionCardDecision>(this, decision => DecidePermission(permission, decision)));
                __builder.AddComponentParameter(460, "CanAlwaysAllow", CanGrantForConversation(permission));
                __builder.AddComponentParameter(461, "AlwaysAllowLabel", ConversationGrantLabel);
                __builder.AddComponentParameter(462, "CanChange", CanChangePermission(permission));
                __builder.AddComponentParameter(463, "ChangeRequested", PermissionChangeRequested(permission));
                __builder.AddComponentParameter(464, "OnChange", EventCallback.Factory.Create(this, () => ChangePermission(permission)));
                __builder.AddComponentParameter(465, "ReceiptActions", PermissionReceiptNote(permission));
                __builder.SetKey(permission.Id);
                __builder.CloseComponent();
                break;
            }
            case QuestionEntry question:
                __builder.OpenComponent<QuestionCard>(466);
                __builder.AddComponentParameter(467, "Entry", question);
                // The card reports an answer as a label plus a list of values, which is unpacked
                // here and passed to AnswerQuestion along with the question.
                __builder.AddComponentParameter(468, "OnAnswer", EventCallback.Factory.Create<(string, IReadOnlyList<string>)>(this, ((string label, IReadOnlyList<string> values) answer) => AnswerQuestion(question, answer.label, answer.values)));
                __builder.AddComponentParameter(469, "OnSkip", EventCallback.Factory.Create(this, () => SkipQuestion(question)));
                __builder.SetKey(question.Id);
                __builder.CloseComponent();
                break;
            case SideBySideComparisonEntry sbsEntry:
            {
                // The card header shows the comparison's mode badge and a clock time whose tooltip
                // gives the full time, followed by the prompt and a summary line.
                var cmp = sbsEntry.Comparison;
                __builder.OpenElement(470, "article");
                __builder.AddAttribute(471, "class", "sess-sbs-card");
                __builder.AddAttribute(472, "aria-label", "Side-by-side comparison result");
                __builder.SetKey(sbsEntry.Id);
                __builder.OpenElement(473, "div");
                __builder.AddAttribute(474, "class", "sess-sbs-card__header");
                __builder.OpenElement(475, "span");
                __builder.AddAttribute(476, "class", "sess-split__mode-badge");
                __builder.AddContent(477, cmp.ModeLabel);
                __builder.CloseElement();
                __builder.OpenElement(478, "span");
                __builder.AddAttribute(479, "class", "sess-muted");
                __builder.AddAttribute(480, "title", AppNavigation.FullTime(sbsEntry.AtUtc));
                __builder.AddContent(481, AppNavigation.ClockTime(sbsEntry.AtUtc));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(482, "p");
                __builder.AddAttribute(483, "class", "sess-sbs-card__prompt");
                __builder.AddContent(484, cmp.Prompt);
                __builder.CloseElement();
                __builder.OpenElement(485, "p");
                __builder.AddAttribute(486, "class", "sess-sbs-card__stats");
                __builder.AddContent(487, FormatSideBySideCardSummary(cmp));
                __builder.CloseElement();
                __builder.OpenElement(488, "div");
                __builder.AddAttribute(489, "class", "sess-sbs-card__actions");
                __builder.OpenElement(490, "button");
                __builder.AddAttribute(491, "type", "button");
                __builder.AddAttribute(492, "class", "sess-sbs-card__link");
                // Opening the full results goes through OpenSideBySideResultsAsync with the
                // comparison, not the entry.
                __builder.AddAttribute(493, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSideBySideResultsAsync(cmp)));
                // This is raw markup, so the ampersand is written as an entity to display as a
                // plain &.
                __builder.AddMarkupContent(494, "Open side-by-side results &amp; statistics");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                break;
            }
        }
    };
}
