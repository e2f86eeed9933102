/*
 * Renders one session transcript entry as Blazor render-tree output, choosing the markup by the
 * entry's runtime type. Entry returns a RenderFragment that switches over user, assistant,
 * tool-call, notice, turn-changes, permission, question and side-by-side comparison entries, and
 * keys each rendered component or element with a value derived from the entry Id so Blazor can
 * match it across re-renders. The branches read shared component state such as _expanded,
 * _recoveryNoticeId, _undoPrompt, _undoBusy and _runner. Clicks are routed back to component
 * methods such as ToggleExpanded, OpenUndoPromptAsync, ConfirmUndoAsync and SendPermissionAsync.
 * The turn-changes branch also draws an inline undo dialog when the UndoPrompt record in
 * _undoPrompt names that entry.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Secrets;
using MileVan.RemoteControl.Components;
using MileVan.RemoteControl.Services;
using SydeTor.Chat;
using SydeTor.Chat.Hotkeys;
using SydeTor.Coding.Speech;
using SydeTor.Chat.Composer;
using SydeTor.Chat.Components;
using SydeTor.Coding;
using SydeTor.Coding.Diff;
using SydeTor.Coding.Diagnostics;
using SydeTor.Coding.Files;
using SydeTor.Coding.LspDiagnostics;
using SydeTor.Coding.Runtime;
using SydeTor.Coding.Checklist;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.ContextReferences;
using SydeTor.Coding.Research;
using SydeTor.Coding.FindInFiles;
using SydeTor.Coding.LiveEvents;
using SydeTor.Coding.DiagramsInCode;
using SydeTor.Coding.Gallery;
using SydeTor.Coding.Hunks;
using SydeTor.Coding.Notebooks;
using SydeTor.Coding.Quality;
using SydeTor.Coding.Quotes;
using SydeTor.Coding.QualityGates;
using SydeTor.Coding.QualityGates.Ui;
using SydeTor.Coding.Refactoring;
using SydeTor.Coding.RepositoryMap;
using SydeTor.Coding.TaskBoard;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Checkpoints.Ui;
using MileVan.App.Services;
using Microsoft.JSInterop;
using SydeTor.Abstractions;
using SydeTor.PersonalMemory.Models;
using MileVan.App.Services.Sources;
using MileVan.RemoteControl.Models;
using MileVan.Hosting.Replay;
using SydeTor.Skills.Store;
using SydeTor.Coding.Tasks;
using MileVan.RemoteControl.Bridge;
using SydeTor.RemoteControl;
using SydeTor.RemoteControl.Importers;
using SydeTor.RemoteControl.Platform;
using MileVan.App.Services.Remote;
using MileVan.App.Components.Chat;
namespace MileVan.App.Components.Pages;

public partial class Session : IDisposable
{
    /// <summary>
    /// Builds the fragment lazily, so state is read when Blazor renders it, not when Entry is
    /// called. An entry that matches no case renders nothing. The fixed sequence numbers on each
    /// builder call let the diff compare frames from the same call site between renders, so
    /// reordering or reusing them changes how updates are matched.
    /// </summary>
    private RenderFragment Entry(TranscriptEntry entry) => __builder =>
    {
        switch (entry)
        {
            // A continuation user message collapses to its first line until expanded. This guarded
            // case must stay above the plain UserEntry case, because the first matching case wins
            // and the plain case would otherwise catch continuations too.
            case UserEntry user when user.IsContinuation:
            {
                var lines = user.Text.Split('\n');
                // Expansion is remembered per entry Id in _expanded, which ToggleExpanded flips,
                // so the state survives re-renders of the same entry.
                var expanded = _expanded.Contains(((TranscriptEntry)user).Id);
                // The conditional applies to the whole "expanded || single line" test. For
                // example, Text "fix this  \nand that" with no expansion splits into two lines and
                // shows "fix this". A one-line text, or any expanded text, is shown unchanged.
                var shown = expanded || lines.Length <= 1 ? user.Text : lines[0].Trim();
                __builder.OpenComponent<ChatMessageBubble>(777);
                __builder.AddComponentParameter(778, "Role", "user");
                __builder.AddComponentParameter(779, "Markdown", shown);
                __builder.AddComponentParameter(780, "IsContinuation", true);
                __builder.AddComponentParameter(781, "Meta", UserMeta(user));
                __builder.AddComponentParameter(782, "title", AppNavigation.FullTime(user.AtUtc));
                __builder.AddAttribute(783, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // The toggle only appears when there is hidden text. Its label flips between
                    // "show more" and "show less" using the expanded value captured for this
                    // render.
                    if (lines.Length > 1)
                    {
                        __builder2.OpenElement(784, "button");
                        __builder2.AddAttribute(785, "type", "button");
                        __builder2.AddAttribute(786, "class", "sess-more");
                        __builder2.AddAttribute(787, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpanded(((TranscriptEntry)user).Id)));
                        __builder2.AddContent(788, expanded ? "show less" : "show more");
                        __builder2.CloseElement();
                    }
                }));
                // Keying the bubble by entry Id keeps its component instance tied to this message
                // when entries are inserted or removed around it.
                __builder.SetKey(((TranscriptEntry)user).Id);
                __builder.CloseComponent();
                break;
            }
            case UserEntry user:
                __builder.OpenComponent<ChatMessageBubble>(789);
                __builder.AddComponentParameter(790, "Role", "user");
                __builder.AddComponentParameter(791, "Markdown", user.Text);
                __builder.AddComponentParameter(792, "Meta", UserMeta(user));
                __builder.AddComponentParameter(793, "title", AppNavigation.FullTime(user.AtUtc));
                __builder.AddAttribute(794, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // Each attachment becomes a button that passes that attachment to
                    // OpenFigmaSelectionPreview. The foreach variable is fresh on each iteration,
                    // so each lambda opens its own file rather than the last one.
                    foreach (var file in user.Attachments)
                    {
                        __builder2.OpenElement(795, "button");
                        __builder2.AddAttribute(796, "type", "button");
                        __builder2.AddAttribute(797, "class", "sess-file-link");
                        __builder2.AddAttribute(798, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFigmaSelectionPreview(file)));
                        __builder2.AddContent(799, file.FileName);
                        __builder2.CloseElement();
                    }
                }));
                __builder.SetKey(((TranscriptEntry)user).Id);
                __builder.CloseComponent();
                break;
            case AssistantEntry assistant:
            {
                // Reasoning is shown only when the ShowReasoning preference is on and there is
                // reasoning text. It is drawn before the answer bubble.
                var thinking = assistant.Reasoning;
                if (App.Preferences.Current.ShowReasoning && thinking.Length > 0)
                {
                    __builder.OpenComponent<ReasoningBlock>(800);
                    __builder.AddComponentParameter(801, "Text", thinking);
                    // The reasoning block is marked active only while the reply is streaming and
                    // no answer text has arrived yet. In that window the model is still producing
                    // reasoning.
                    __builder.AddComponentParameter(802, "IsActive", assistant.IsStreaming && assistant.Text.Length == 0);
                    __builder.AddComponentParameter(803, "InitiallyExpanded", false);
                    // The "-r" suffix keeps this key distinct from the bubble key of the same
                    // entry, which is a sibling below. Blazor rejects duplicate keys among
                    // siblings.
                    __builder.SetKey(((TranscriptEntry)assistant).Id + "-r");
                    __builder.CloseComponent();
                }
                // A streaming reply with empty text still gets a bubble, so its streaming state is
                // visible at once. A finished entry with no text renders only its reasoning block,
                // or nothing if reasoning is hidden.
                if (assistant.Text.Length > 0 || assistant.IsStreaming)
                {
                    __builder.OpenComponent<ChatMessageBubble>(804);
                    __builder.AddComponentParameter(805, "Role", "assistant");
                    __builder.AddComponentParameter(806, "Markdown", assistant.Text);
                    __builder.AddComponentParameter(807, "IsStreaming", assistant.IsStreaming);
                    __builder.AddComponentParameter(808, "Meta", AssistantMeta(assistant));
                    __builder.AddComponentParameter(809, "title", AppNavigation.FullTime(assistant.AtUtc));
                    __builder.SetKey(((TranscriptEntry)assistant).Id);
                    __builder.CloseComponent();
                }
                break;
            }
            // Tool calls are wrapped in a keyed div so the card and any file-open buttons move
            // together as one unit.
            case ToolCallEntry toolCall:
                __builder.OpenElement(810, "div");
                __builder.AddAttribute(811, "class", "sess-tool-entry");
                __builder.SetKey(((TranscriptEntry)toolCall).Id);
                __builder.OpenComponent<ToolCallCard>(812);
                __builder.AddComponentParameter(813, "ToolName", toolCall.ToolName);
                __builder.AddComponentParameter(814, "InputJson", toolCall.InputJson);
                __builder.AddComponentParameter(815, "Result", toolCall.Result);
                // The entry's own state is converted by MapState into the value the card expects.
                // The progress parameters below come from per-step helpers keyed on this tool
                // call.
                __builder.AddComponentParameter(816, "State", MapState(toolCall.State));
                __builder.AddComponentParameter(817, "AutoExpandErrors", false);
                __builder.AddComponentParameter(818, "Elapsed", toolCall.Elapsed);
                __builder.AddComponentParameter(819, "ProgressStatus", StepStatus(toolCall));
                __builder.AddComponentParameter(820, "ProgressFraction", StepFraction(toolCall));
                __builder.AddComponentParameter(821, "StartedAt", (DateTime?)StepStarted(toolCall));
                __builder.AddComponentParameter(822, "CancelRequested", StepCancelRequested(toolCall));
                // Cancelling goes through CancelStep with this tool call. StepCancelRequested
                // tells the card whether a cancel is already pending.
                __builder.AddComponentParameter(823, "OnCancel", EventCallback.Factory.Create(this, () => CancelStep(toolCall)));
                __builder.AddAttribute(824, "HeaderActions", (RenderFragment)(__builder2 =>
                {
                }));
                __builder.SetKey(((TranscriptEntry)toolCall).Id);
                __builder.CloseComponent();
                // Paths found by CodingFilePreviews.References in the tool's input JSON each get
                // an open button. The full path is in the tooltip, but the label uses only the
                // file name. For example, "src/app/Main.cs" is labelled "Open Main.cs".
                foreach (var reference in SydeTor.Coding.Files.CodingFilePreviews.References(toolCall.InputJson))
                {
                    __builder.OpenElement(829, "button");
                    __builder.AddAttribute(830, "type", "button");
                    __builder.AddAttribute(831, "class", "sess-file-link");
                    __builder.AddAttribute(832, "title", reference);
                    __builder.AddAttribute(833, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFilePath(reference, 12)));
                    __builder.AddContent(834, "Open ");
                    __builder.AddContent(835, System.IO.Path.GetFileName(reference));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                break;
            // Only the notice whose Id equals _recoveryNoticeId gets the recovery layout with a
            // title and actions. This case must precede the general NoticeEntry case. If
            // _recoveryNoticeId points at no entry, every notice takes the plain path.
            case NoticeEntry notice when notice.Id == _recoveryNoticeId:
            {
                // ChatNoticePresentation splits the notice into FullText for the copyable
                // disclosure and AdditionalLines, which are rendered as separate rows below it.
                var presentation = ChatNoticePresentation.Create(notice.Text, notice.Details);
                __builder.OpenComponent<ChatNotice>(836);
                __builder.AddComponentParameter(837, "Kind", "recovery");
                __builder.AddComponentParameter(838, "Title", RecoveryTitle(notice));
                __builder.AddComponentParameter(839, "Actions", RecoveryActions(notice));
                __builder.AddAttribute(840, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<ChatNoticeDisclosure>(841);
                    __builder2.AddComponentParameter(842, "Summary", "Show error details");
                    __builder2.AddComponentParameter(843, "Text", presentation.FullText);
                    __builder2.AddComponentParameter(844, "CopyLabel", "Copy error");
                    __builder2.CloseComponent();
                    foreach (var line in presentation.AdditionalLines)
                    {
                        __builder2.OpenElement(845, "div");
                        __builder2.AddContent(846, line);
                        __builder2.CloseElement();
                    }
                }));
                __builder.SetKey(((TranscriptEntry)notice).Id);
                __builder.CloseComponent();
                break;
            }
            // Any other notice renders with its kind converted to a name by NoticeKindName,
            // passing its text and details through unchanged.
            case NoticeEntry notice:
                __builder.OpenComponent<ChatNotice>(847);
                __builder.AddComponentParameter(848, "Kind", NoticeKindName(notice.Kind));
                __builder.AddComponentParameter(849, "Text", notice.Text);
                __builder.AddComponentParameter(850, "Details", notice.Details);
                __builder.SetKey(((TranscriptEntry)notice).Id);
                __builder.CloseComponent();
                break;
            // Renders a summary row for the files a turn changed. When _undoPrompt targets this
            // entry, the undo dialog is rendered as a sibling after the row.
            case TurnChangesEntry changes:
            {
                __builder.OpenElement(851, "div");
                __builder.AddAttribute(852, "class", "sess-turn-changes");
                __builder.SetKey(((TranscriptEntry)changes).Id);
                __builder.OpenElement(853, "span");
                __builder.AddAttribute(854, "class", "sess-muted");
                __builder.AddContent(855, FilesChangedLabel(changes));
                __builder.CloseElement();
                // An undone turn shows only the marker. It offers no undo, project-command or
                // preview buttons.
                if (changes.Undone)
                {
                    __builder.AddMarkupContent(856, "<span class=\"sess-muted\">· undone</span>");
                }
                else
                {
                    // The Undo button is hidden while this entry's own prompt is open. It is
                    // disabled while the runner is running or an undo is in progress. A null
                    // runner counts as not running.
                    if (_undoPrompt?.EntryId != ((TranscriptEntry)changes).Id)
                    {
                        __builder.OpenElement(857, "button");
                        __builder.AddAttribute(858, "type", "button");
                        __builder.AddAttribute(859, "class", "sess-btn");
                        __builder.AddAttribute(860, "disabled", _runner?.IsRunning == true || _undoBusy);
                        __builder.AddAttribute(861, "title", "Restore the files this turn changed");
                        __builder.AddAttribute(862, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUndoPromptAsync(changes)));
                        __builder.AddContent(863, "Undo");
                        __builder.CloseElement();
                    }

                    // Project commands and the preview button are offered only when nothing is
                    // running, which includes a null _runner, and the matching Can… flag allows
                    // them.
                    if (_runner?.IsRunning != true && CanShowProjectCommands)
                    {
                        __builder.OpenElement(864, "button");
                        __builder.AddAttribute(865, "type", "button");
                        __builder.AddAttribute(866, "class", "sess-btn sess-btn--accent-soft");
                        __builder.AddAttribute(867, "title", "Build, run or test these changes");
                        __builder.AddAttribute(868, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenProjectCommandsFromHost));
                        __builder.AddContent(869, "Build / Run / Test");
                        __builder.CloseElement();
                    }

                    if (_runner?.IsRunning != true && CanShowPreview)
                    {
                        __builder.OpenElement(870, "button");
                        __builder.AddAttribute(871, "type", "button");
                        __builder.AddAttribute(872, "class", "sess-btn");
                        __builder.AddAttribute(873, "title", "Open the live app preview");
                        __builder.AddAttribute(874, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePreviewFromHostAsync));
                        __builder.AddContent(875, "Preview");
                        __builder.CloseElement();
                    }
                }

                // Closing the row here places the dialog after the row rather than inside it.
                __builder.CloseElement();
                // The field is read once into a local. The checks and the button lambdas below
                // then all use the same prompt instance for this render.
                var prompt = _undoPrompt;
                // The dialog is drawn only for the entry the prompt was opened on. Any other
                // turn-changes entry stops after its row.
                if (prompt is null || prompt.EntryId != ((TranscriptEntry)changes).Id)
                {
                    break;
                }

                __builder.OpenElement(876, "div");
                __builder.AddAttribute(877, "class", "sess-undo");
                __builder.AddAttribute(878, "role", "dialog");
                __builder.AddAttribute(879, "aria-label", "Undo this turn's file changes");
                __builder.OpenElement(880, "p");
                __builder.AddContent(881, prompt.Preview.Summary);
                __builder.CloseElement();
                __builder.AddMarkupContent(882, "\n                        ");
                __builder.OpenElement(883, "ul");
                __builder.AddAttribute(884, "class", "sess-undo__files");
                // Files already restored are left out, and at most UndoListLimit of the rest are
                // listed, in the order of Preview.Changes.
                foreach (var change in prompt.Preview.Changes.Where(change => !prompt.Preview.AlreadyRestored.Contains(change.Path)).Take(UndoListLimit))
                {
                    // A conflicted path gets the conflict style and the "(changed since this
                    // turn)" note. Non-conflicted rows get an empty class.
                    var conflicted = prompt.Preview.Conflicts.Contains(change.Path);
                    __builder.OpenElement(885, "li");
                    __builder.AddAttribute(886, "class", conflicted ? "sess-undo__conflict" : "");
                    __builder.AddContent(887, UndoVerb(change));
                    __builder.AddContent(888, " ");
                    __builder.AddContent(889, change.Path);
                    __builder.AddContent(890, conflicted ? " (changed since this turn)" : "");
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                // The overflow line uses the count difference. For example, 30 changes with 2
                // already restored and a limit of 20 gives 28 pending, which is over 20, so the
                // dialog shows "and 8 more".
                if (prompt.Preview.Changes.Count - prompt.Preview.AlreadyRestored.Count > UndoListLimit)
                {
                    __builder.OpenElement(891, "p");
                    __builder.AddAttribute(892, "class", "sess-muted");
                    __builder.AddContent(893, "and ");
                    __builder.AddContent(894, prompt.Preview.Changes.Count - prompt.Preview.AlreadyRestored.Count - UndoListLimit);
                    __builder.AddContent(895, " more");
                    __builder.CloseElement();
                }

                __builder.OpenElement(896, "div");
                __builder.AddAttribute(897, "class", "sess-undo__actions");
                // Without conflicts there is one primary button that undoes every pending file
                // with force off. Its label counts the same pending total, through Files.
                if (prompt.Preview.Conflicts.Count == 0)
                {
                    __builder.OpenElement(898, "button");
                    __builder.AddAttribute(899, "type", "button");
                    __builder.AddAttribute(900, "class", "sess-btn sess-btn--primary");
                    __builder.AddAttribute(901, "disabled", _undoBusy);
                    __builder.AddAttribute(902, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmUndoAsync(force: false)));
                    __builder.AddContent(903, "Undo ");
                    __builder.AddContent(904, Files(prompt.Preview.Changes.Count - prompt.Preview.AlreadyRestored.Count));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(905, "button");
                    __builder.AddAttribute(906, "type", "button");
                    __builder.AddAttribute(907, "class", "sess-btn");
                    __builder.AddAttribute(908, "disabled", _undoBusy);
                    // "Skip changed files" passes Preview.SafePaths, so the undo is limited to
                    // those paths and force stays off.
                    __builder.AddAttribute(909, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmUndoAsync(force: false, prompt.Preview.SafePaths)));
                    __builder.AddContent(910, "Skip changed files");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(911, "\n                                ");
                    __builder.OpenElement(912, "button");
                    __builder.AddAttribute(913, "type", "button");
                    __builder.AddAttribute(914, "class", "sess-btn sess-btn--danger");
                    __builder.AddAttribute(915, "disabled", _undoBusy);
                    // "Undo anyway" sets force to true, so the conflicting files are restored as
                    // well.
                    __builder.AddAttribute(916, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmUndoAsync(force: true)));
                    __builder.AddContent(917, "Undo anyway");
                    __builder.CloseElement();
                }

                // Cancel is always offered but is disabled while an undo runs. CancelUndo handles
                // dismissal.
                __builder.OpenElement(918, "button");
                __builder.AddAttribute(919, "type", "button");
                __builder.AddAttribute(920, "class", "sess-btn");
                __builder.AddAttribute(921, "disabled", _undoBusy);
                __builder.AddAttribute(922, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelUndo));
                __builder.AddContent(923, "Cancel");
                __builder.CloseElement();
                // These two closes end the actions div and then the dialog div, in that order.
                __builder.CloseElement();
                __builder.CloseElement();
                break;
            }
            // A permission request renders as a card. The decision chosen in the card is sent back
            // with SendPermissionAsync along with this entry. The grant and change options come
            // from helpers evaluated against the same entry.
            case PermissionEntry permission:
                __builder.OpenComponent<PermissionCard>(924);
                __builder.AddComponentParameter(925, "Title", PermissionTitle(permission));
                __builder.AddComponentParameter(926, "Target", PermissionTarget(permission));
                __builder.AddComponentParameter(927, "Permissions", permission.Permissions);
                __builder.AddComponentParameter(928, "Decision", PermissionDecision(permission));
                __builder.AddComponentParameter(929, "OnDecide", EventCallback.Factory.Create<PermissionCardDecision>(this, decision => SendPermissionAsync(permission, decision)));
                __builder.AddComponentParameter(930, "CanAlwaysAllow", CanGrantForConversation(permission));
                __builder.AddComponentParameter(931, "AlwaysAllowLabel", ConversationGrantLabel);
                __builder.AddComponentParameter(932, "CanChange", CanChangePermission(permission));
                __builder.AddComponentParameter(933, "ChangeRequested", PermissionChangeRequested(permission));
                __builder.AddComponentParameter(934, "OnChange", EventCallback.Factory.Create(this, () => ChangePermissionAsync(permission)));
                __builder.AddComponentParameter(935, "ReceiptActions", PermissionReceiptNote(permission));
                __builder.SetKey(((TranscriptEntry)permission).Id);
                __builder.CloseComponent();
                break;
            // The question card reports answers as an (Id, Answers) tuple, which is unpacked into
            // AnswerQuestionAsync. Skipping calls SkipQuestionAsync.
            case QuestionEntry question:
                __builder.OpenComponent<QuestionCard>(936);
                __builder.AddComponentParameter(937, "Entry", question);
                __builder.AddComponentParameter(938, "OnAnswer", EventCallback.Factory.Create<(string Id, IReadOnlyList<string> Answers)>(this, answer => AnswerQuestionAsync(question, answer.Id, answer.Answers)));
                __builder.AddComponentParameter(939, "OnSkip", EventCallback.Factory.Create(this, () => SkipQuestionAsync(question)));
                __builder.SetKey(((TranscriptEntry)question).Id);
                __builder.CloseComponent();
                break;
            // A side-by-side comparison result renders as a card. The card holds a mode badge, the
            // local clock time with the full time as tooltip, the prompt, a statistics summary and
            // a link to the full results.
            case SideBySideComparisonEntry sbsEntry:
            {
                var cmp = sbsEntry.Comparison;
                __builder.OpenElement(940, "article");
                __builder.AddAttribute(941, "class", "sess-sbs-card");
                __builder.AddAttribute(942, "aria-label", "Side-by-side comparison result");
                __builder.SetKey(((TranscriptEntry)sbsEntry).Id);
                __builder.OpenElement(943, "div");
                __builder.AddAttribute(944, "class", "sess-sbs-card__header");
                __builder.OpenElement(945, "span");
                __builder.AddAttribute(946, "class", "sess-split__mode-badge");
                __builder.AddContent(947, cmp.ModeLabel);
                __builder.CloseElement();
                __builder.AddMarkupContent(948, "\n                        ");
                __builder.OpenElement(949, "span");
                __builder.AddAttribute(950, "class", "sess-muted");
                __builder.AddAttribute(951, "title", AppNavigation.FullTime(((TranscriptEntry)sbsEntry).AtUtc));
                __builder.AddContent(952, AppNavigation.ClockTime(((TranscriptEntry)sbsEntry).AtUtc));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(953, "\n                    ");
                __builder.OpenElement(954, "p");
                __builder.AddAttribute(955, "class", "sess-sbs-card__prompt");
                __builder.AddContent(956, cmp.Prompt);
                __builder.CloseElement();
                __builder.AddMarkupContent(957, "\n                    ");
                __builder.OpenElement(958, "p");
                __builder.AddAttribute(959, "class", "sess-sbs-card__stats");
                __builder.AddContent(960, FormatSideBySideCardSummary(cmp));
                __builder.CloseElement();
                __builder.AddMarkupContent(961, "\n                    ");
                __builder.OpenElement(962, "div");
                __builder.AddAttribute(963, "class", "sess-sbs-card__actions");
                __builder.OpenElement(964, "button");
                __builder.AddAttribute(965, "type", "button");
                __builder.AddAttribute(966, "class", "sess-sbs-card__link");
                __builder.AddAttribute(967, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSideBySideResultsAsync(cmp)));
                // The text is added as raw markup, so "&amp;" shows as a plain ampersand in the
                // button.
                __builder.AddMarkupContent(968, "\n                            Open side-by-side results &amp; statistics\n                        ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                break;
            }
        }
    };
    /// <summary>
    /// Ties the undo preview to the Id of the turn-changes entry it was opened for. That Id is how
    /// the render decides which entry shows the dialog and which Undo button to hide.
    /// </summary>
    private sealed record UndoPrompt(string EntryId, TurnUndoPreview Preview);
}
