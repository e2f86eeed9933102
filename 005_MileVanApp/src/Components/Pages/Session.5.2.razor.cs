/*
 * Holds the session page's state and the render helpers it builds by hand: the transcript with day
 * separators, a welcome card and notes, the composer with its toolbar, and the actions for a
 * changed file. These helpers write straight into a RenderTreeBuilder with fixed sequence numbers
 * and read `_runner` for entries, running state and plan mode, so `_runner` must be set before
 * RenderTranscript or RenderComposer runs. TickWorking asks for a redraw only while a tool call is
 * still running. The Capture methods and the composer's reference capture store component
 * instances in fields that other members of the class use.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Chat.Components;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Hooks;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Scheduling;
using System.Collections.Concurrent;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts as the empty string rather than null, so code that reads it before the router
    /// supplies a value never sees null.
    /// </summary>
    [Parameter] public string SessionId { get; set; } = "";

    /// <summary>
    /// Keys are compared ordinally, so case matters. StepProgress is a mutable class, so changing
    /// Status, Fraction or CancelRequested on a stored value changes the entry in place without
    /// writing it back to the dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, StepProgress> _stepProgress = new(StringComparer.Ordinal);
    /// <summary>
    /// Uses the same ordinal keys as `_stepProgress`, one start time per step.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _stepStarted = new(StringComparer.Ordinal);
    /// <summary>
    /// Unlike the two step maps this is a plain HashSet, not a concurrent collection; keys are
    /// compared ordinally.
    /// </summary>
    private readonly HashSet<string> _permissionChangeRequested = new(StringComparer.Ordinal);
    /// <summary>
    /// Each key maps to a version number paired with its editor targets, so a caller can compare
    /// versions to tell a fresh list from a stale one.
    /// </summary>
    private readonly Dictionary<string, (int Version, IReadOnlyList<SydeTor.Coding.Ide.EditorTarget> Targets)> _editorTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// Empty until commands are assigned, so reading it before then yields no items rather than
    /// null.
    /// </summary>
    private IReadOnlyList<CustomCommand> _customCommands = [];

    /// <summary>
    /// Starts as the built-in list; the field can later be given a different list.
    /// </summary>
    private IReadOnlyList<SlashCommand> _slashCommands = BuiltInSlashCommands;
    /// <summary>
    /// Each entry is a command name without its leading slash plus the description shown to the
    /// user. It is internal static, so other code in the assembly can read the same list without a
    /// page instance.
    /// </summary>
    internal static readonly IReadOnlyList<SlashCommand> BuiltInSlashCommands =
    [
        new("help", "List the available commands"),
        new("bug", "Record a Lanverel Code defect without sending a model prompt: /bug <description>"),
        new("lane", "Switch lane: /lane <name>"),
        new("lanes", "List configured lanes"),
        new("auto", "Reassess model selection for the next message"),
        new("new", "Start a new session"),
        new("fork", "Start an independent conversation with this chat's saved history"),
        new("clear", "Clear the visible transcript"),
        new("plan", "Toggle plan first: investigate read-only and propose a plan"),
        new("compare", "Send one prompt to two or more models you pick; they review each other and a judge settles disagreements: /compare [prompt]"),
        new("review", "Same as /compare"),
        new("diff", "Open the Changes panel"),
        new("status", "Refresh git status"),
        new("undo", "Undo the file changes of the last turn that changed files"),
        new("rewind", "Same as /undo"),
        new("compact", "Compact the conversation context at the start of the next message"),
        new("cost", "Tokens and cost reported for this session, plus tracked API usage"),
        new("export", "Save this session's transcript as Markdown: /export [file]"),
        new("init", "Write or improve the repository's AGENTS.md"),
        new("agents", "Open the agents this session started"),
        new("schedules", "Open scheduled runs"),
        new("self-improvement", "Open Lanverel Code's own defect and feature backlog"),
        new("mcp", "Open the connected data (MCP servers) settings"),
        new("hooks", "Open the extensions (commands, skills, hooks) settings"),
        new("memory", "Open memory settings"),
        new("settings", "Open settings"),
        new("history", "Search every session across your repositories: /history <words>"),
        new("summary", "Summarize the work done in your sessions: /summary <period, e.g. past week>"),
        new("secret", "Save a key or password to the vault: /secret <name> <value>"),
        new("secrets", "List stored secret names (never values)"),
        new("forget", "Delete a stored secret: /forget <name>"),
        new("import-passwords", "Import a browser or password-manager CSV export"),
    ];

    /// <summary>
    /// Notes render after every transcript entry, in list order, each keyed by its own Id.
    /// </summary>
    private readonly List<Note> _notes = [];
    private readonly HashSet<string> _expanded = new();
    private readonly object _renderGate = new();
    private string _lane = "";
    private string _draft = "";
    private IReadOnlyList<CodingAttachment> _attachments = [];
    private string _model = "";
    /// <summary>
    /// The composer's select offers only "queue" and "steer", and the comparisons below are exact
    /// and case-sensitive. The value is kept after a run ends, so the next run starts in the mode
    /// last chosen.
    /// </summary>
    private string _sendMode = "queue";
    private IReadOnlyList<string> _models = [];
    private IReadOnlyList<LlmCatalogModel> _modelDetails = [];
    /// <summary>
    /// Starts true, so the page starts out in its loading state until the field is cleared.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Shown as buttons on the welcome card; clicking one passes its text to UseExampleAsync.
    /// </summary>
    private static readonly string[] Examples =
    [
        "Explain how this repository is organized and where to start reading.",
        "Find and fix the most likely bug in the failing tests.",
        "Add unit tests for the least-covered public class.",
    ];

    // ---- Working indicator -------------------------------------------------

    /// <summary>
    /// Redraws only while a tool is running.
    /// </summary>
    private void TickWorking(object _)
    {
        // After disposal no check is made. A null `_runner` makes the `?.` expression null, and
        // `?? false` then skips the render. Otherwise every entry is scanned on each call until a
        // running tool call turns up.
        if (!_disposed && (_runner?.Entries.Any(e => e is ToolCallEntry { State: ToolCallState.Running }) ?? false))
        {
            RequestRender();
        }
    }

    // ---- Render ------------------------------------------------------------

    private void RenderPageTitle(RenderTreeBuilder __builder2)
    {
        // Falls back to "Session" when `_session` or its Title is null, so the title always has
        // text before the suffix.
        __builder2.AddContent(2, _session?.Title ?? "Session");
        __builder2.AddContent(3, " - Lanverel Code");
    }

    /// <summary>
    /// Answers by agent Id alone, through App.Agents.
    /// </summary>
    private bool IsActive(AgentRecord a) => App.Agents.IsActive(a.Id);

    private void RenderTranscript(RenderTreeBuilder __builder2)
    {
        // The `!` only silences the null warning; if `_runner` is null, reading Entries throws a
        // NullReferenceException.
        IReadOnlyList<TranscriptEntry> entries = _runner!.Entries;
        // The welcome card appears only when there are neither entries nor notes; a single note is
        // enough to hide it.
        if (entries.Count == 0 && _notes.Count == 0)
        {
            __builder2.OpenElement(103, "div");
            __builder2.AddAttribute(104, "class", "sess-welcome");
            __builder2.OpenElement(105, "div");
            __builder2.AddAttribute(106, "class", "sess-card");
            __builder2.AddMarkupContent(107, "<h2>What should I build?</h2>\n                                ");
            __builder2.AddMarkupContent(108, "<p>Describe a change, a bug, or a question about this repository.</p>\n                                ");
            __builder2.OpenElement(109, "div");
            __builder2.AddAttribute(110, "class", "sess-examples");
            foreach (string example in Examples)
            {
                // The click lambda captures this local, so each button sends its own example text.
                string example1 = example;
                __builder2.OpenElement(111, "button");
                __builder2.AddAttribute(112, "type", "button");
                __builder2.AddAttribute(113, "class", "sess-example");
                __builder2.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseExampleAsync(example1)));
                __builder2.AddContent(115, example1);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        // Recomputed on every render from the current entries and the running flag, so the stored
        // Id follows the transcript as it changes.
        _recoveryNoticeId = FindRecoveryNotice(entries, _runner.IsRunning);
        DateTime? lastDay = null;
        foreach (TranscriptEntry entry in entries)
        {
            // ToLocalTime uses the time zone of the machine running the code. A separator is
            // written for the first entry and again whenever the local date differs from the
            // previous entry's date; for example, entries at 23:50 and 00:10 local time get two
            // separators.
            DateTime local = entry.AtUtc.ToLocalTime().Date;
            if (lastDay is null || lastDay.Value != local)
            {
                lastDay = local;
                __builder2.OpenElement(116, "div");
                __builder2.AddAttribute(117, "class", "sess-day");
                __builder2.AddAttribute(118, "role", "separator");
                __builder2.AddAttribute(119, "aria-label", global::MileVan.App.Services.AppNavigation.DayLabel(local));
                __builder2.OpenElement(120, "span");
                __builder2.AddAttribute(121, "class", "sess-day__label");
                // The "D" format gives the long date pattern of the current culture, used as the
                // tooltip under the shorter day label.
                __builder2.AddAttribute(122, "title", local.ToString("D"));
                __builder2.AddContent(123, global::MileVan.App.Services.AppNavigation.DayLabel(local));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            // Reusing sequence 124 inside the loop is correct because the sequence number marks
            // the call site, not the item.
            __builder2.AddContent(124, RenderEntry(entry));
        }
        // The indicator needs both a running turn and ShowWorkingIndicator agreeing for the
        // current entries.
        if (_runner.IsRunning && ShowWorkingIndicator(entries))
        {
            __builder2.AddMarkupContent(125, "<div class=\"sess-working\"><span class=\"sc-spinner\"></span> Working…</div>");
        }
        foreach (Note note in _notes)
        {
            __builder2.OpenComponent<ChatNotice>(126);
            __builder2.AddComponentParameter(127, "Kind", note.Kind);
            __builder2.AddComponentParameter(128, "Text", note.Text);
            __builder2.AddComponentParameter(129, "Details", note.Details);
            // Keying by the note's Id lets the renderer match each note to the same ChatNotice
            // across renders, even when two notes have identical text.
            __builder2.SetKey(note.Id);
            __builder2.CloseComponent();
        }
    }

    private void CaptureScroll(object value)
    {
        // Throws InvalidCastException if the captured instance is not a ChatScrollRegion.
        _scroll = (ChatScrollRegion)value;
    }

    private bool IsSelectedLane(CodingLane l) => l.Name == _lane;

    private void SetAttachmentsBusy(bool value)
    {
        _attachmentsBusy = value;
    }

    private void SetAttachments(IReadOnlyList<CodingAttachment> value)
    {
        _attachments = value;
    }

    private void RenderComposer(RenderTreeBuilder __builder2)
    {
        __builder2.OpenComponent<ChatComposer>(250);
        __builder2.AddComponentParameter(251, "HasAttachments", _attachments.Count > 0);
        __builder2.AddComponentParameter(252, "Disabled", _attachmentsBusy);
        __builder2.AddComponentParameter(253, "Value", _draft);
        __builder2.AddComponentParameter(254, "ValueChanged", EventCallback.Factory.Create<string>(this, OnDraftChanged));
        // Three cases: running in steer mode, running in queue mode, and idle. `_runner` is read
        // here without `!` and must be non-null.
        __builder2.AddComponentParameter(255, "Placeholder",
            _runner.IsRunning ? _sendMode == "steer" ? "Correct the current task…" : "Queue a follow-up…"
                              : "Ask Lanverel Code to work on this repository");
        __builder2.AddComponentParameter(256, "IsRunning", _runner.IsRunning);
        // With this set, Send stays available during a run; its label and target then depend on
        // `_sendMode`.
        __builder2.AddComponentParameter(257, "ShowSendWhileRunning", true);
        __builder2.AddComponentParameter(258, "SendLabel", _runner.IsRunning ? _sendMode == "steer" ? "Steer now" : "Queue" : "Send");
        __builder2.AddComponentParameter(259, "OnSend", EventCallback.Factory.Create<string>(this, OnSendAsync));
        __builder2.AddComponentParameter(260, "OnStop", EventCallback.Factory.Create(this, StopAsync));
        __builder2.AddComponentParameter(261, "SlashCommands", SlashCommands);
        __builder2.AddAttribute(262, "Toolbar", (RenderFragment)(__builder3 =>
        {
            __builder3.OpenComponent<DictateButton>(263);
            __builder3.AddComponentParameter(264, "TargetSelector", ".chat-composer__input");
            __builder3.AddComponentParameter(265, "Class", "sess-dictate");
            __builder3.CloseComponent();
            // The delivery selector exists only while a turn is running; its binder writes the
            // chosen option straight into `_sendMode`.
            if (_runner.IsRunning)
            {
                __builder3.OpenElement(266, "select");
                __builder3.AddAttribute(267, "class", "sess-lane-select");
                __builder3.AddAttribute(268, "aria-label", "Follow-up delivery");
                __builder3.AddAttribute(269, "value", BindConverter.FormatValue(_sendMode));
                __builder3.AddAttribute(270, "onchange", EventCallback.Factory.CreateBinder(this, __value => _sendMode = __value, _sendMode));
                // Marks "value" as the attribute the browser changes on edit, so the binding and
                // the rendered value stay in step.
                __builder3.SetUpdatesAttributeName("value");
                __builder3.OpenElement(271, "option");
                __builder3.AddAttribute(272, "value", "queue");
                __builder3.AddContent(273, "Queue after current work");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(274, "\n                                ");
                __builder3.OpenElement(275, "option");
                __builder3.AddAttribute(276, "value", "steer");
                __builder3.AddContent(277, "Interrupt and steer now");
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            __builder3.OpenElement(278, "button");
            __builder3.AddAttribute(279, "type", "button");
            // When plan mode is off, the class keeps a trailing space, which the browser ignores.
            __builder3.AddAttribute(280, "class", "sess-btn " + (_runner.PlanMode ? "sess-btn--active" : ""));
            __builder3.AddAttribute(281, "aria-pressed", _runner.PlanMode ? "true" : "false");
            __builder3.AddAttribute(282, "title", _runner.PlanMode ? "Plan first is on: the agent investigates read-only and proposes a plan before changing anything." : "Ask the agent to investigate read-only and propose a plan before changing anything.");
            __builder3.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlanMode));
            __builder3.AddContent(284, "Plan first");
            __builder3.CloseElement();
            // Read from preferences on every render, so a mode change elsewhere shows on the next
            // redraw.
            CodingPermissionMode permMode = App.Preferences.Current.Mode;
            __builder3.OpenElement(285, "button");
            __builder3.AddAttribute(286, "type", "button");
            // Every mode other than Automatic gets the highlighted style.
            __builder3.AddAttribute(287, "class", "sess-approval " + (permMode == CodingPermissionMode.Automatic ? "" : "sess-approval--on"));
            __builder3.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CyclePermissionMode));
            __builder3.AddAttribute(289, "title", $"{Settings.ModeNote(permMode)} Click to change; allow and deny rules are in Settings.");
            // Ask and AskRisky have their own labels; every other value, Automatic included, shows
            // "Auto".
            __builder3.AddContent(290, permMode switch
            {
                CodingPermissionMode.Ask => "Ask",
                CodingPermissionMode.AskRisky => "Ask risky",
                _ => "Auto"
            });
            __builder3.CloseElement();
        }));
        __builder2.AddAttribute(291, "Hint", (RenderFragment)(__builder3 =>
        {
            // The steer explanation appears only while a run is active and steer is selected;
            // otherwise the keyboard hint is shown.
            __builder3.AddContent(292, _runner.IsRunning && _sendMode == "steer"
                ? "Steer now stops the current turn, then resumes with your correction and saved tool results."
                : "Enter to send · Shift+Enter newline · Esc to stop · /help for commands");
        }));
        // Stores the rendered ChatComposer instance so other members of the class can call it
        // after render.
        __builder2.AddComponentReferenceCapture(293, __value =>
        {
            _composer = (ChatComposer)__value;
        });
        __builder2.CloseComponent();
    }

    private void CaptureCompare(object value)
    {
        // Throws InvalidCastException if the captured instance is not a ModelCompareDialog.
        _compare = (ModelCompareDialog)value;
    }

    /// <summary>
    /// Builds the fragment for one file; the lambdas capture `file`, so each button acts on that
    /// file's path.
    /// </summary>
    private RenderFragment RenderChangedFileActions(ChangedFile file) => __builder2 =>
    {
        __builder2.OpenElement(307, "button");
        __builder2.AddAttribute(308, "type", "button");
        __builder2.AddAttribute(309, "class", "sess-btn");
        __builder2.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArtifact(file.Path)));
        __builder2.AddContent(311, "Open file in artifacts");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(312, "\n                    ");
        __builder2.OpenComponent<OpenInEditorButton>(313);
        // A single-element target list holding just this file's path.
        __builder2.AddComponentParameter(314, "Targets", (IReadOnlyList<SydeTor.Coding.Ide.EditorTarget>)new SydeTor.Coding.Ide.EditorTarget[] { new SydeTor.Coding.Ide.EditorTarget(file.Path) });
        // Assumes `_session` is set; the `!` does not guard against null.
        __builder2.AddComponentParameter(315, "RepositoryRoot", _session!.RepositoryRoot);
        __builder2.CloseComponent();
    };

    /// <summary>
    /// Mutable holder for one step's progress; a null Status or Fraction means that value has not
    /// been reported.
    /// </summary>
    private sealed class StepProgress
    {
        public string? Status { get; set; }
        /// <summary>
        /// Nothing here bounds the value, so any range check belongs to whoever reads it.
        /// </summary>
        public double? Fraction { get; set; }
        public bool CancelRequested { get; set; }
    }

    private sealed record Note(string Kind, string Text, string? Details)
    {
        /// <summary>
        /// Generated once per instance in "N" format, 32 hex digits without hyphens. The value is
        /// part of the record's generated equality, so two notes with equal Kind, Text and Details
        /// still compare unequal.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Pairs the Id of a transcript entry with the undo preview computed for it.
    /// </summary>
    private sealed record UndoPrompt(string EntryId, TurnUndoResult Preview);
}
