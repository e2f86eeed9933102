/*
 * Holds the session page's state: the built-in slash command table, lookup tables keyed by
 * case-sensitive ordinal strings, and small handlers that the page markup binds to. Many handlers
 * just forward to another method on the class. For example, the goal pause, resume and cancel
 * buttons all call RunGoalCommandAsync with an empty attachment array. Component references arrive
 * through callbacks that cast an object, so each callback must receive the expected component type
 * or the cast throws. Render fragments are built by hand with fixed sequence numbers, and these
 * must stay the same between renders so the diff can match elements.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Chat;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Abstractions.Collaboration;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Runtime;
using SydeTor.Chat.Components;
using SydeTor.Coding;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Tools;
using SydeTor.LlmRouting;
using SydeTor.Services;
using SydeTor.Skills;
using SydeTor.Coding.Secrets;

namespace MileVan.App.Components.Pages;

#pragma warning disable SA1502, SA1649, IDE0060, SA1204
public partial class Session
#pragma warning restore SA1502, SA1649, IDE0060, SA1204
{
    /// <summary>
    /// Defaults to an empty string. IsCurrentAttach compares it with the runner's ConversationId,
    /// and the assistance control uses it as its key, so a new session id makes Blazor build a
    /// fresh control instead of reusing the old one.
    /// </summary>
    [Parameter] public string SessionId { get; set; } = "";

    /// <summary>
    /// Names carry no leading slash. Each entry pairs a name with the help text shown to the user.
    /// This list is the starting value of _slashCommands.
    /// </summary>
    internal static readonly IReadOnlyList<SlashCommand> BuiltInSlashCommands =
    [
        new("help", "List the available commands"),
        new("greeting", "Show a welcome message"),
        new("bug", "Record a Lanverel Code defect without sending a model prompt: /bug <description>"),
        new("lane", "Switch lane: /lane <name>"),
        new("lanes", "List configured lanes"),
        new("auto", "Reassess model selection for the next message"),
        new("new", "Start a new session"),
        new("fork", "Start an independent conversation with this chat's saved history"),
        new("clear", "Clear the visible transcript"),
        new("plan", "Toggle plan first: investigate read-only and propose a plan"),
        new("goal", "Keep working toward a verified goal: /goal <objective>; status, pause, resume, cancel"),
        new("compare", "Send one prompt to two or more models you pick; they review each other and a judge settles disagreements: /compare [prompt]"),
        new("versus", "Compare two models side by side with identical settings: /versus gemini-cli vs codex: <prompt>"),
        new("context-engine-test", "Compare Context Engine ON vs. OFF on the same model and prompt"),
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
        new("actions", "Open Actions (reusable commands and C# scripts)"),
        new("action", "Fast-create, edit, or pin an Action in plain English: /action <request>"),
        new("schedules", "Open scheduled runs"),
        new("self-improvement", "Open Lanverel Code's own defect and feature backlog"),
        new("mcp", "Open the connected data (MCP servers) settings"),
        new("hooks", "Open the extensions (commands, skills, hooks) settings"),
        new("memory", "Open memory settings"),
        new("settings", "Open settings"),
        new("history", "Search every session across your repositories: /history <words>"),
        new("summary", "Summarize the work done in your sessions: /summary <period, e.g. past week>"),
        new("secret", "Save a key or password to the vault: /secret [--site <host>] <name> <value>"),
        new("secrets", "List stored secret names (never values)"),
        new("forget", "Delete a stored secret: /forget <name>"),
        new("import-passwords", "Import a browser or password-manager CSV export"),
    ];

    /// <summary>
    /// Matched case-insensitively, so "Secret" and "secret" both count as vault commands. All four
    /// names also appear in the built-in table.
    /// </summary>
    private static readonly HashSet<string> VaultCommands = new(["secret", "secrets", "forget", "import-passwords"], StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<CodingActionResolved> _sessionActions = [];
    /// <summary>
    /// Keys compare ordinally, so the same key in a different case is a separate entry.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _assistanceModels = new(StringComparer.Ordinal);

    /// <summary>
    /// Mutable progress for one running step. Fraction is nullable, so a step can report a status
    /// with no numeric progress. CancelRequested records that a cancel was asked for.
    /// </summary>
    private sealed class StepProgress
    {
        public string Status { get; set; }
        public double? Fraction { get; set; }
        public bool CancelRequested { get; set; }
    }

    /// <summary>
    /// Concurrent dictionaries let different threads add and read entries without a lock. Step ids
    /// differing only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, StepProgress>
        _stepProgress = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, DateTime>
        _stepStarted = new(StringComparer.Ordinal);

    private readonly HashSet<string> _permissionChangeRequested = new(StringComparer.Ordinal);
    private IReadOnlyList<ModelFavorite> _modelFavorites = [];

    /// <summary>
    /// Each entry stores a list of editor targets together with the revision number that list was
    /// stored with.
    /// </summary>
    private readonly Dictionary<string, (int Revision, IReadOnlyList<EditorTarget> Targets)>
        _editorTargets = new(StringComparer.Ordinal);

    private IReadOnlyList<CustomCommand> _customCommands = [];
    /// <summary>
    /// Starts as the built-in list until another list is assigned.
    /// </summary>
    private IReadOnlyList<SlashCommand> _slashCommands = BuiltInSlashCommands;

    /// <summary>
    /// Adapts a runner to IContextInspectorSource. The record also carries the attach generation
    /// and root directory it was created with. Draft reads go straight to the runner.
    /// </summary>
    private sealed record TaskContextSource(
        ConversationRunner Runner, int Generation, string Root) : IContextInspectorSource
    {
        public Task<ContextDraftView> ReadDraftAsync(string text, CancellationToken ct)
            => Runner.ReadContextDraftAsync(text, ct);
    }

    /// <summary>
    /// Id is a body property, not a positional one, so every new Note gets its own 32-digit hex
    /// value ("N" format). Two notes with the same kind, text and details are still unequal, but a
    /// with-expression copies the Id.
    /// </summary>
    private sealed record Note(string Kind, string Text, string Details)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
    }

    private sealed record UndoPrompt(string EntryId, TurnUndoResult Preview);

    private readonly List<Note> _notes = [];
    private readonly HashSet<string> _expanded = [];
    /// <summary>
    /// Lock object that serialises render-related work done under it.
    /// </summary>
    private readonly object _renderGate = new();
    private string _lane = "", _draft = "";
    private IReadOnlyList<CodingAttachment> _attachments = [];
    private string _model = "";
    /// <summary>
    /// Defaults to "queue". SetSendMode replaces it with whatever string the composer passes.
    /// </summary>
    private string _sendMode = "queue";
    private IReadOnlyList<string> _models = [];
    private IReadOnlyDictionary<string, IReadOnlyList<string>> _catalogEfforts = new Dictionary<string, IReadOnlyList<string>>();
    private IReadOnlyList<LlmCatalogModel> _modelDetails = [];
    private readonly Dictionary<string, bool> _destinationDeliveryBlocks = new(StringComparer.Ordinal);
    private readonly HashSet<string> _activeComparisons = new(StringComparer.Ordinal);
    private readonly HashSet<string> _routePreferenceSaves = new(StringComparer.Ordinal);
    private readonly HashSet<string> _routeSwitchSubmissions = new(StringComparer.Ordinal);
    /// <summary>
    /// True until loading clears it, so the page can show a loading state first.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The object parameter matches a timer callback signature. The page re-renders only when it is
    /// not disposed and at least one tool call is in the Running state. A null runner gives false
    /// through the ?? operator, so nothing renders.
    /// </summary>
    private void RefreshMessage(object state)
    {
        if (!_disposed && (_runner?.Entries.Any(e => e is ToolCallEntry
            { State: ToolCallState.Running }) ?? false))
        {
            RequestRender();
        }
    }

    /// <summary>
    /// All four checks must pass. If an async step started with generation 3 finishes after
    /// _attachGeneration has moved to 4, or after the page swapped runners or session ids, this
    /// returns false and the caller can drop its stale result.
    /// </summary>
    private bool IsCurrentAttach(ConversationRunner runner, int generation)
        => !_disposed
        && generation == _attachGeneration
        && SessionId == runner.ConversationId
        && ReferenceEquals(runner, _runner);

    /// <summary>
    /// Produces "&lt;title&gt; - &lt;application title&gt;", using "Session" when there is no
    /// session or title.
    /// </summary>
    private void BuildPageTitle(RenderTreeBuilder builder)
    {
        builder.AddContent(2, _session?.Title ?? "Session");
        builder.AddContent(3, " - ");
        builder.AddContent(4, DesktopHost.ApplicationTitle);
    }

    private Task SendPromptAsync()
        => AttachAsync(false);

    private Task SendIfCurrentRouteAsync()
        => AttachAsync(false);

    private void CapturePreviewPanel(object value)
        => _previewPanel = (TaskPreviewPanel)value;

    /// <summary>
    /// Bumping the token changes a value that children can compare to notice a refresh. The
    /// increment is unchecked, so it wraps after int.MaxValue instead of throwing, unless the
    /// project enables overflow checks.
    /// </summary>
    private void RequestRefresh()
        => _refreshToken++;

    /// <summary>
    /// True while work is active or queued, or while a last error is still recorded.
    /// </summary>
    private bool HasActivityOrError()
        => App.HasActiveOrQueuedWork || App.LastError != null;

    private void CaptureCommandStrip(object value)
        => _commandStrip = (BackgroundShellStrip)value;

    private Task PauseGoalAsync()
        => RunGoalCommandAsync("pause", Array.Empty<CodingAttachment>(), null);

    private Task ResumeGoalAsync()
        => RunGoalCommandAsync("resume", Array.Empty<CodingAttachment>(), null);

    private Task CancelGoalAsync()
        => RunGoalCommandAsync("cancel", Array.Empty<CodingAttachment>(), null);

    private void CaptureScroll(object value)
        => _scroll = (ChatScrollRegion)value;

    private void OnLocalRuntimeStatus(string status)
        => _localRuntimeStatus = status;

    private Task PickAttachmentsAsync()
        => _attachmentIntake.PickAsync();

    private void SetSendMode(string value)
        => _sendMode = value;

    private void SetGoalMessageKind(GoalMessageKind value)
        => _goalMessageKind = value;

    /// <summary>
    /// With no session, the control gets revision 0 and a new default options object. It is
    /// disabled while the runner is running. The key must be set before CloseComponent because it
    /// belongs to the component frame just opened.
    /// </summary>
    private void BuildAssistanceControl(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ChatAssistanceControl>(574);
        builder.AddComponentParameter(575, "Revision", _session?.AssistanceRevision ?? 0L);
        builder.AddComponentParameter(576, "OnEditing", EventCallback.Factory.Create<long>(this, BeginAssistanceEdit));
        builder.AddComponentParameter(577, "Value", _session?.Assistance ?? new TurnAssistanceOptions());
        builder.AddComponentParameter(578, "ValueChanged", EventCallback.Factory.Create<TurnAssistanceOptions>(this, SaveAssistanceAsync));
        builder.AddComponentParameter(579, "Choices", AssistanceChoices);
        builder.AddComponentParameter(580, "ReviewChoices", ReviewAssistanceChoices);
        builder.AddComponentParameter(581, "OnOpening", EventCallback.Factory.Create(this, LoadAssistanceChoicesAsync));
        builder.AddComponentParameter(582, "Disabled", _runner.IsRunning);
        builder.SetKey(SessionId);
        builder.CloseComponent();
    }

    private void CaptureRuntimeModelPicker(object value)
        => _runtimeModelPicker = (ComposerModelPicker)value;

    private void CaptureComposer(object value)
        => _composer = (ChatComposer)value;

    private void CaptureAttachmentIntake(object value)
        => _attachmentIntake = (AttachmentIntake)value;

    private void CaptureCompare(object value)
        => _compare = (ModelCompareDialog)value;

    private void CaptureSideBySideDialog(object value)
        => _sideBySideDialog = (SideBySideDialog)value;

    /// <summary>
    /// Builds the per-file actions: a button that opens the file as an artifact, and an editor
    /// button with one target holding only the path. The lambda captures the file, so each button
    /// opens its own path.
    /// </summary>
    private RenderFragment ChangedFileActions(ChangedFile file) => builder =>
    {
        builder.OpenElement(618, "button");
        builder.AddAttribute(619, "type", "button");
        builder.AddAttribute(620, "class", "sess-btn");
        builder.AddAttribute(621, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArtifact(file.Path)));
        builder.AddContent(622, "Open file in artifacts");
        builder.CloseElement();
        // Plain whitespace markup that separates the two controls in the rendered output.
        builder.AddMarkupContent(623, "\n                    ");
        builder.OpenComponent<OpenInEditorButton>(624);
        builder.AddComponentParameter(625, "Targets", new EditorTarget[] { new(file.Path, null, null, null) });
        builder.AddComponentParameter(626, "RepositoryRoot", _workingRoot);
        // The working root and its validation delegate are passed through so the editor button can
        // check the workspace before opening the file.
        builder.AddComponentParameter(627, "ValidateWorkspace", _validateWorkingRoot);
        builder.CloseComponent();
    };

    /// <summary>
    /// Shares the same token as RequestRefresh, so a changes refresh also counts as a general
    /// refresh.
    /// </summary>
    private void RequestChangesRefresh()
        => _refreshToken++;
}
