/*
 * Renders the header of a chat session as a Blazor component with a hand-built render tree: the
 * title, which can turn into an inline editor, a row of context chips, and action buttons. The
 * component keeps only the title-editing state itself. Everything else comes in through
 * parameters, and every button simply forwards to a parent EventCallback. Renaming runs BeginEdit,
 * then a render that emits the input, then OnAfterRenderAsync to focus it. Enter or blur ends in
 * CommitAsync, while Escape discards the edit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Chat.Components;

namespace MileVan.App.Components.Chat;

/// <summary>
/// The session's identity + controls, rendered at the top of the column
/// area. Holds the title (click to rename), the repository / lane this
/// conversation drives, and the session-level controls: Artifacts,
/// Changes (with a count badge), a new session and fork.
/// </summary>
public class SessionHeader : ComponentBase
{
    /// <summary>
    /// Chooses which heading branch renders: the text input when true, the clickable title button
    /// when false.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Editor text, seeded from Title in BeginEdit and updated on every keystroke by the oninput
    /// binder.
    /// </summary>
    private string _draft = "";
    /// <summary>
    /// Set by BeginEdit because the input element does not exist until the next render.
    /// OnAfterRenderAsync clears it on first use, so later renders leave focus alone.
    /// </summary>
    private bool _focusPending;
    /// <summary>
    /// Filled by the element reference capture on the input. It is only meaningful after a render
    /// in which the editor was present.
    /// </summary>
    private ElementReference _input;

    [Parameter] public string? Title { get; set; }
    [Parameter] public string? RepositoryName { get; set; }
    [Parameter] public string? RepositoryPath { get; set; }
    [Parameter] public string? Lane { get; set; }
    /// <summary>The session's active model.</summary>
    [Parameter] public string? Model { get; set; }

    [Parameter] public bool ArtifactsOpen { get; set; }
    [Parameter] public EventCallback OnToggleArtifacts { get; set; }

    /// <summary>A run owns this session right now. Shows a running status
    /// and keeps fork disabled.</summary>
    [Parameter] public bool IsRunning { get; set; }

    [Parameter] public bool ChangesOpen { get; set; }
    [Parameter] public int ChangeCount { get; set; }
    /// <summary>
    /// Receives the trimmed new title. It is raised only from CommitAsync, and only when the text
    /// is non-empty and differs from Title.
    /// </summary>
    [Parameter] public EventCallback<string> OnRename { get; set; }
    [Parameter] public EventCallback OnToggleChanges { get; set; }
    [Parameter] public EventCallback OnNewSession { get; set; }
    [Parameter] public EventCallback OnFork { get; set; }
    /// <summary>
    /// Combined with IsRunning: either one being true disables the fork button.
    /// </summary>
    [Parameter] public bool ForkUnavailable { get; set; }

    /// <summary>The session this one was forked from (the independent
    /// chat created by <see cref="OnFork"/>). Rendered as a doorway back
    /// to the original. Null for a session that was never forked.</summary>
    [Parameter] public string? ForkedFromId { get; set; }

    // ── Lineage ─────────────────────────────────────────────────────────
    // "Who started this", and how many agents it has started.

    /// <summary>The session that started this one, for a session an agent
    /// runs — null for one a person created.</summary>
    [Parameter] public string? ParentId { get; set; }
    /// <summary>
    /// Shown after "Agent of "; a null value falls back to "a session".
    /// </summary>
    [Parameter] public string? ParentTitle { get; set; }

    /// <summary>How many agents this session has started.</summary>
    [Parameter] public int ActiveAgents { get; set; }

    /// <summary>
    /// When set, it produces the "Started" chip. When null, the chip is omitted entirely.
    /// </summary>
    [Parameter] public DateTime? CreatedUtc { get; set; }
    /// <summary>
    /// Only appears in the Started chip's tooltip, and only when it is more than one minute after
    /// CreatedUtc.
    /// </summary>
    [Parameter] public DateTime? LastActivityUtc { get; set; }

    /// <summary>
    /// Runs from the title button's click. Because the callback targets this component, it
    /// re-renders afterwards and swaps the button for the input. A null Title starts the draft
    /// empty.
    /// </summary>
    private void BeginEdit()
    {
        _draft = this.Title ?? "";
        _editing = true;
        _focusPending = true;
    }

    /// <summary>
    /// Runs after every render; firstRender is not used because the focus request is driven by the
    /// flag alone.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusPending)
        {
            _focusPending = false;
            // The flag is cleared before the await, so a failed focus is not retried on later
            // renders.
            try { await _input.FocusAsync(); } catch { /* element not attached */ }
        }
    }

    /// <summary>
    /// Escape leaves _draft as typed, but nothing reads it until BeginEdit reseeds it from Title.
    /// Other keys are ignored here because the oninput binder handles text.
    /// </summary>
    private async Task OnEditKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            await CommitAsync();
        else if (e.Key == "Escape")
            _editing = false;
    }

    private async Task CommitAsync()
    {
        // Guards against a second commit. After Enter closes the editor, a blur may call this
        // again and must not rename twice. After Escape, a later blur must not commit the
        // discarded draft.
        if (!_editing)
            return;
        _editing = false;
        // Example: with Title "Plan", a draft of "  Plan " trims to "Plan" and raises nothing. A
        // draft of "   " trims to empty and raises nothing either, so the old title stays.
        var t = _draft.Trim();
        if (t.Length > 0 && t != this.Title)
            await OnRename.InvokeAsync(t);
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff branches. Reusing or
    /// reordering them across the if/else arms would confuse that diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sess-header");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sess-header__main");

        // ── Heading: title or its editor ────────────────────────────────
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sess-header__heading");
        if (_editing)
        {
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "class", "sess-header__edit");
            builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEditKey));
            // Clicking away saves the edit, just as Enter does.
            builder.AddAttribute(9, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CommitAsync));
            builder.AddAttribute(10, "maxlength", "120");
            builder.AddAttribute(11, "aria-label", "Session title");
            // Together with the binder and SetUpdatesAttributeName below, this hand-builds the
            // equivalent of a two-way value binding on _draft.
            builder.AddAttribute(12, "value", BindConverter.FormatValue(_draft));
            builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _draft = value, _draft));
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(14, reference => _input = reference);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "sess-header__title");
            builder.AddAttribute(18, "title", Title);
            builder.AddAttribute(19, "aria-label", "Rename session");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginEdit));
            // A null, empty or whitespace title still gives the button visible text.
            builder.AddContent(21, string.IsNullOrWhiteSpace(Title) ? "Session" : Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n        ");

        // ── Context chips ───────────────────────────────────────────────
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "sess-header__context");
        // The repository chip needs a name. RepositoryPath only supplies its hover text and is
        // shown even if null.
        if (!string.IsNullOrEmpty(RepositoryName))
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "sess-chip sess-chip--repo");
            builder.AddAttribute(27, "title", RepositoryPath);
            builder.AddContent(28, RepositoryName);
            builder.CloseElement();
        }

        // The lane chip is added unconditionally, with Lane passed through as is.
        builder.OpenComponent<ChatLaneChip>(29);
        builder.AddComponentParameter(30, "Lane", Lane);
        builder.AddComponentParameter(31, "Title", "Lane");
        builder.AddComponentParameter(32, "Class", "sess-chip sess-chip--lane");
        builder.CloseComponent();

        if (IsRunning)
            builder.AddMarkupContent(33, "<span class=\"sess-running\" role=\"status\"><span class=\"sess-running__dot\"></span>Running</span>");

        if (!string.IsNullOrWhiteSpace(Model))
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "sess-header__model");
            builder.AddAttribute(36, "title", "Active model");
            builder.AddContent(37, Model);
            builder.CloseElement();
        }

        if (CreatedUtc is DateTime created)
        {
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "sess-chip");
            var startedTitle = "Started " + AppNavigation.FullTime(created);
            // Example: created 10:00 with last activity 10:00:45 adds no suffix; last activity
            // 10:05 appends " · last activity" and that time. The one-minute margin hides activity
            // that comes right after creation.
            var activity = LastActivityUtc is DateTime last && last > created.AddMinutes(1)
                ? " · last activity " + AppNavigation.FullTime(last)
                : "";
            builder.AddAttribute(40, "title", startedTitle + activity);
            builder.AddContent(41, "Started ");
            builder.AddContent(42, AppNavigation.DateAndTime(created));
            builder.CloseElement();
        }

        // Present only for agent-run sessions and links back to the starting session's page.
        if (!string.IsNullOrEmpty(ParentId))
        {
            builder.OpenElement(43, "a");
            builder.AddAttribute(44, "class", "sess-chip");
            builder.AddAttribute(45, "href", AppNavigation.SessionUrl(ParentId));
            builder.AddAttribute(46, "title", "This is an agent another session started");
            builder.AddContent(47, "Agent of ");
            builder.AddContent(48, ParentTitle ?? "a session");
            builder.CloseElement();
        }

        // Links back to the session this one was forked from.
        if (!string.IsNullOrEmpty(ForkedFromId))
        {
            builder.OpenElement(49, "a");
            builder.AddAttribute(50, "class", "sess-chip");
            builder.AddAttribute(51, "href", AppNavigation.SessionUrl(ForkedFromId));
            builder.AddContent(52, "Forked from original chat");
            builder.CloseElement();
        }

        // Zero or negative counts hide the chip. Example: 1 renders "1 agent working", 3 renders
        // "3 agents working".
        if (ActiveAgents > 0)
        {
            builder.OpenElement(53, "a");
            builder.AddAttribute(54, "class", "sess-chip sess-chip--lane");
            builder.AddAttribute(55, "href", "/agents");
            builder.AddAttribute(56, "title", "Agents this session started");
            builder.AddContent(57, ActiveAgents);
            builder.AddContent(58, " ");
            builder.AddContent(59, ActiveAgents == 1 ? "agent" : "agents");
            builder.AddContent(60, " working");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n    ");

        // ── Actions ─────────────────────────────────────────────────────
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "sess-header__actions");

        builder.OpenElement(64, "button");
        builder.AddAttribute(65, "type", "button");
        // When closed, the class ends with a trailing space, which browsers ignore.
        builder.AddAttribute(66, "class", "sess-btn " + (ArtifactsOpen ? "sess-btn--active" : ""));
        builder.AddAttribute(67, "aria-pressed", ArtifactsOpen ? "true" : "false");
        // Only notifies the parent. ArtifactsOpen is not flipped here, so the parent must pass the
        // new value back in.
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleArtifacts.InvokeAsync()));
        builder.AddContent(69, "Artifacts");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n        ");

        builder.OpenElement(71, "button");
        builder.AddAttribute(72, "type", "button");
        builder.AddAttribute(73, "class", "sess-btn " + (ChangesOpen ? "sess-btn--active" : ""));
        builder.AddAttribute(74, "aria-pressed", ChangesOpen ? "true" : "false");
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleChanges.InvokeAsync()));
        builder.AddMarkupContent(76, "\n            Changes");
        // Example: a count of 0 shows plain "Changes", while 4 shows "Changes (4)".
        builder.AddContent(77, ChangeCount > 0 ? $" ({ChangeCount})" : "");
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n        ");

        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "type", "button");
        builder.AddAttribute(81, "class", "sess-btn");
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNewSession.InvokeAsync()));
        builder.AddContent(83, "New session");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n        ");

        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "type", "button");
        builder.AddAttribute(87, "class", "sess-btn");
        // A boolean value lets Blazor drop the disabled attribute entirely when false.
        builder.AddAttribute(88, "disabled", IsRunning || ForkUnavailable);
        builder.AddAttribute(89, "title", "Start an independent chat with this conversation's saved history");
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFork.InvokeAsync()));
        builder.AddContent(91, "Fork conversation");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
