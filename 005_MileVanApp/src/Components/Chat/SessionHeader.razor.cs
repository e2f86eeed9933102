/*
 * Renders a chat session's header bar by building the Blazor render tree by hand. The header holds
 * a title that can turn into an inline rename box, a row of context chips, toggle buttons, and a
 * details-based overflow menu. Nearly everything shown comes from parameters, and user actions go
 * back to the parent through EventCallbacks. The component keeps only the rename state (_editing,
 * _draft, _focusPending) and two element references captured while rendering. Renaming runs in
 * this order: clicking the title calls BeginEdit, the next render swaps in an input,
 * OnAfterRenderAsync focuses it, then Enter or blur commits and Escape cancels.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MileVan.App.Services;

namespace MileVan.App.Components.Chat;

public class SessionHeader : ComponentBase
{
	/// <summary>
	/// Captured from the details element at sequence 92 and passed to the script call in
	/// CloseMenuAsync, so it only refers to the menu once a render has happened.
	/// </summary>
	private ElementReference _menu;
	/// <summary>
	/// Chooses between the title button and the rename input in BuildRenderTree. Escape and
	/// CommitAsync clear it.
	/// </summary>
	private bool _editing;
	/// <summary>
	/// Set by BeginEdit and used up once in OnAfterRenderAsync, so focus is only attempted after
	/// the render that creates the input.
	/// </summary>
	private bool _focusPending;
	/// <summary>
	/// Captured from the rename input at sequence 14. It only refers to a live element while
	/// _editing is true.
	/// </summary>
	private ElementReference _input;
	/// <summary>
	/// Holds the text being edited. It is seeded from Title and updated on every input event by the
	/// binder at sequence 13.
	/// </summary>
	private string _draft = "";

	[Inject] private IJSRuntime JS { get; set; } = default!;

	[Parameter] public string? Title { get; set; }
	[Parameter] public string? RepositoryName { get; set; }
	[Parameter] public string? RepositoryPath { get; set; }
	[Parameter] public string? Lane { get; set; }
	[Parameter] public string? Model { get; set; }
	[Parameter] public bool ArtifactsOpen { get; set; }
	[Parameter] public EventCallback OnToggleArtifacts { get; set; }
	[Parameter] public bool IsRunning { get; set; }
	[Parameter] public bool ChangesOpen { get; set; }
	[Parameter] public int ChangeCount { get; set; }
	[Parameter] public EventCallback<string> OnRename { get; set; }
	[Parameter] public EventCallback OnToggleChanges { get; set; }
	[Parameter] public EventCallback OnNewSession { get; set; }
	[Parameter] public EventCallback OnFork { get; set; }
	[Parameter] public bool ForkUnavailable { get; set; }
	[Parameter] public string? ForkedFromId { get; set; }
	[Parameter] public string? ParentId { get; set; }
	[Parameter] public string? ParentTitle { get; set; }
	[Parameter] public int ActiveAgents { get; set; }
	[Parameter] public int WaitingAgents { get; set; }
	[Parameter] public DateTime? CreatedUtc { get; set; }
	[Parameter] public DateTime? LastActivityUtc { get; set; }
	[Parameter] public bool ShowTemporaryControl { get; set; }
	[Parameter] public bool Temporary { get; set; }
	[Parameter] public bool MemoryGloballyOff { get; set; }
	[Parameter] public EventCallback<ChangeEventArgs> OnToggleTemporary { get; set; }
	[Parameter] public bool ShowWorkspaceRailToggle { get; set; }
	[Parameter] public bool WorkspaceRailOpen { get; set; }
	[Parameter] public EventCallback OnToggleWorkspaceRail { get; set; }
	[Parameter] public bool CanShowProjectCommands { get; set; }
	[Parameter] public bool CanShowPreview { get; set; }
	[Parameter] public bool CanShowCommands { get; set; }
	[Parameter] public bool CanShowTerminal { get; set; }
	[Parameter] public EventCallback OnOpenProjectCommands { get; set; }
	[Parameter] public EventCallback OnOpenPreview { get; set; }
	[Parameter] public EventCallback OnOpenCommands { get; set; }
	[Parameter] public EventCallback OnOpenTerminal { get; set; }
	/// <summary>
	/// Shown in the running chip only while IsRunning is true.
	/// </summary>
	[Parameter] public string DisplayStatus { get; set; } = "Running";

	/// <summary>
	/// Used as the tooltip on both the temporary chip and the temporary toggle row in the menu.
	/// </summary>
	private string TemporaryTooltip =>
		"A temporary chat neither uses nor saves to what " + DesktopHost.ApplicationTitle + " remembers about you.";

	/// <summary>
	/// Builds the title button's tooltip. The last activity part is added only when it is more than
	/// one minute after creation. With a start of 10:00, a last activity of 10:00:30 adds nothing,
	/// while 10:05 appends "· last activity". A null CreatedUtc gives only the title.
	/// </summary>
	private string TitleTooltip
	{
		get
		{
			string title = string.IsNullOrWhiteSpace(Title) ? "Session" : Title;
			if (CreatedUtc is not DateTime created)
			{
				return title;
			}
			string lastActivity = LastActivityUtc is DateTime last && last > created.AddMinutes(1)
				? " · last activity " + AppNavigation.FullTime(last)
				: "";
			return title + " — " + "Started " + AppNavigation.FullTime(created) + lastActivity;
		}
	}

	/// <summary>
	/// Passes the menu reference to the milevan.closeDetails script function. JSException and
	/// InvalidOperationException are swallowed, so the callers below still invoke their callback
	/// when the script call fails.
	/// </summary>
	private async Task CloseMenuAsync()
	{
		try
		{
			await JS.InvokeVoidAsync("milevan.closeDetails", _menu);
		}
		catch (Exception ex) when (ex is JSException || ex is InvalidOperationException)
		{
		}
	}

	/// <summary>
	/// Each menu handler from here to OpenTerminalAsync follows the same order: close the menu,
	/// then invoke the parent's callback.
	/// </summary>
	private async Task NewSessionAsync()
	{
		await CloseMenuAsync();
		await OnNewSession.InvokeAsync();
	}

	private async Task ForkAsync()
	{
		await CloseMenuAsync();
		await OnFork.InvokeAsync();
	}

	private async Task OpenProjectCommandsAsync()
	{
		await CloseMenuAsync();
		await OnOpenProjectCommands.InvokeAsync();
	}

	private async Task OpenPreviewAsync()
	{
		await CloseMenuAsync();
		await OnOpenPreview.InvokeAsync();
	}

	private async Task OpenCommandsAsync()
	{
		await CloseMenuAsync();
		await OnOpenCommands.InvokeAsync();
	}

	private async Task OpenTerminalAsync()
	{
		await CloseMenuAsync();
		await OnOpenTerminal.InvokeAsync();
	}

	/// <summary>
	/// Sets the edit state without calling StateHasChanged. The handler is bound through
	/// EventCallback.Factory with this as receiver, so Blazor re-renders the component after it
	/// returns and the input appears.
	/// </summary>
	private void BeginEdit()
	{
		_draft = Title ?? "";
		_editing = true;
		_focusPending = true;
	}

	/// <summary>
	/// The flag is cleared before the await, so later renders do not steal focus again. Any focus
	/// failure is ignored and leaves editing active.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (_focusPending)
		{
			_focusPending = false;
			try
			{
				await _input.FocusAsync();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Enter commits and Escape drops the draft without renaming. All other keys fall through to
	/// the input's normal handling.
	/// </summary>
	private async Task OnEditKey(KeyboardEventArgs e)
	{
		if (e.Key == "Enter")
		{
			await CommitAsync();
		}
		else if (e.Key == "Escape")
		{
			_editing = false;
		}
	}

	/// <summary>
	/// The guard matters because leaving edit mode removes the focused input and may fire onblur
	/// afterwards. A commit that follows Enter or Escape therefore does nothing.
	/// </summary>
	private async Task CommitAsync()
	{
		if (!_editing)
		{
			return;
		}
		_editing = false;
		// Trimming means a draft of "  Plan " compared with a Title of "Plan" is unchanged and
		// raises no rename. A whitespace-only draft becomes empty and is ignored too, so the title
		// stays as it was.
		string name = (_draft ?? "").Trim();
		if (name.Length > 0 && name != Title)
		{
			await OnRename.InvokeAsync(name);
		}
	}

	/// <summary>
	/// Sequence numbers are fixed literals that Blazor uses to match this tree against the previous
	/// render. They must stay unique and stable, but gaps are allowed. Nesting: header &gt; main
	/// (heading, context chips) followed by actions (buttons, menu).
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "sess-header");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "sess-header__main");

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "sess-header__heading");
		if (_editing)
		{
			builder.OpenElement(6, "input");
			builder.AddAttribute(7, "class", "sess-header__edit");
			builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEditKey));
			builder.AddAttribute(9, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CommitAsync));
			// Limits the rename text to 120 characters on the client side only. CommitAsync does
			// not check the length.
			builder.AddAttribute(10, "maxlength", "120");
			builder.AddAttribute(11, "aria-label", "Session title");
			// These three calls make a manual two-way binding. value shows _draft, oninput writes
			// it back, and SetUpdatesAttributeName marks value as updated by the browser so
			// diffing accounts for user edits.
			builder.AddAttribute(12, "value", BindConverter.FormatValue(_draft, culture: null));
			builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, value => _draft = value, _draft, culture: null));
			builder.SetUpdatesAttributeName("value");
			builder.AddElementReferenceCapture(14, value => _input = value);
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(15, "button");
			builder.AddAttribute(16, "type", "button");
			builder.AddAttribute(17, "class", "sess-header__title");
			builder.AddAttribute(18, "title", TitleTooltip);
			builder.AddAttribute(19, "aria-label", "Rename session");
			builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginEdit));
			// Uses the same "Session" fallback as TitleTooltip when Title is null or whitespace.
			builder.AddContent(21, string.IsNullOrWhiteSpace(Title) ? "Session" : Title);
			builder.CloseElement();
		}
		// Closes the heading div.
		builder.CloseElement();

		builder.OpenElement(23, "div");
		builder.AddAttribute(24, "class", "sess-header__context");
		// The repository chip is shown only when a name is present. If RepositoryPath is null,
		// Blazor leaves out the title attribute.
		if (!string.IsNullOrEmpty(RepositoryName))
		{
			builder.OpenElement(25, "span");
			builder.AddAttribute(26, "class", "sess-chip sess-chip--repo");
			builder.AddAttribute(27, "title", RepositoryPath);
			builder.AddContent(28, RepositoryName);
			builder.CloseElement();
		}
		builder.OpenComponent<SydeTor.Chat.Components.ChatLaneChip>(29);
		builder.AddComponentParameter(30, "Lane", Lane);
		// A blank Model gives the plain tooltip "Lane". Otherwise the text reads like "Lane " +
		// Lane + " · model " + Model, even when Lane itself is null.
		builder.AddComponentParameter(31, "Title", string.IsNullOrWhiteSpace(Model) ? "Lane" : "Lane " + Lane + " · model " + Model);
		builder.AddComponentParameter(32, "Class", "sess-chip sess-chip--lane");
		builder.CloseComponent();
		if (IsRunning)
		{
			builder.OpenElement(33, "span");
			builder.AddAttribute(34, "class", "sess-running");
			// role="status" lets assistive technology announce changes to DisplayStatus.
			builder.AddAttribute(35, "role", "status");
			builder.AddContent(36, DisplayStatus);
			builder.CloseElement();
		}
		if (Temporary)
		{
			builder.OpenElement(37, "span");
			builder.AddAttribute(38, "class", "sess-chip sess-chip--warn");
			builder.AddAttribute(39, "title", TemporaryTooltip);
			builder.AddMarkupContent(40, "Temporary · memory off");
			builder.CloseElement();
		}
		// Links to the parent session. A null ParentTitle reads "Agent of a session".
		if (!string.IsNullOrEmpty(ParentId))
		{
			builder.OpenElement(41, "a");
			builder.AddAttribute(42, "class", "sess-chip");
			builder.AddAttribute(43, "href", AppNavigation.SessionUrl(ParentId));
			builder.AddAttribute(44, "title", "This is an agent another session started");
			builder.AddContent(45, "Agent of ");
			builder.AddContent(46, ParentTitle ?? "a session");
			builder.CloseElement();
		}
		if (!string.IsNullOrEmpty(ForkedFromId))
		{
			builder.OpenElement(47, "a");
			builder.AddAttribute(48, "class", "sess-chip");
			builder.AddAttribute(49, "href", AppNavigation.SessionUrl(ForkedFromId));
			builder.AddContent(50, "Forked from original chat");
			builder.CloseElement();
		}
		// Counts of zero or below hide the chip. 1 renders "1 agent working" and 3 renders "3
		// agents working". The waiting chip below uses the same wording rule.
		if (ActiveAgents > 0)
		{
			builder.OpenElement(51, "a");
			builder.AddAttribute(52, "class", "sess-chip sess-chip--lane");
			builder.AddAttribute(53, "href", "/agents");
			builder.AddAttribute(54, "title", "Agents this session started");
			builder.AddContent(55, ActiveAgents);
			builder.AddContent(56, " ");
			builder.AddContent(57, ActiveAgents == 1 ? "agent" : "agents");
			builder.AddContent(58, " working");
			builder.CloseElement();
		}
		if (WaitingAgents > 0)
		{
			builder.OpenElement(59, "a");
			builder.AddAttribute(60, "class", "sess-chip");
			builder.AddAttribute(61, "href", "/agents");
			builder.AddContent(62, WaitingAgents);
			builder.AddContent(63, " ");
			builder.AddContent(64, WaitingAgents == 1 ? "agent" : "agents");
			builder.AddContent(65, " waiting");
			builder.CloseElement();
		}
		// These two calls close the context div and then the main div.
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(67, "div");
		builder.AddAttribute(68, "class", "sess-header__actions");

		builder.OpenElement(69, "button");
		builder.AddAttribute(70, "type", "button");
		// When the button is inactive the class keeps a trailing space ("sess-btn "), which has no
		// effect on matching. The Changes and Tools buttons do the same.
		builder.AddAttribute(71, "class", "sess-btn " + (ArtifactsOpen ? "sess-btn--active" : ""));
		builder.AddAttribute(72, "aria-pressed", ArtifactsOpen ? "true" : "false");
		builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleArtifacts.InvokeAsync()));
		builder.AddContent(74, "Artifacts");
		builder.CloseElement();

		builder.OpenElement(76, "button");
		builder.AddAttribute(77, "type", "button");
		builder.AddAttribute(78, "class", "sess-btn " + (ChangesOpen ? "sess-btn--active" : ""));
		builder.AddAttribute(79, "aria-pressed", ChangesOpen ? "true" : "false");
		builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleChanges.InvokeAsync()));
		builder.AddMarkupContent(81, "\n            Changes");
		// ChangeCount 4 gives "Changes (4)". Zero or a negative count shows only "Changes".
		builder.AddContent(82, ChangeCount > 0 ? $" ({ChangeCount})" : "");
		builder.CloseElement();

		// The Tools button is rendered only when the parent asks for it. Its tooltip changes with
		// WorkspaceRailOpen.
		if (ShowWorkspaceRailToggle)
		{
			builder.OpenElement(83, "button");
			builder.AddAttribute(84, "type", "button");
			builder.AddAttribute(85, "class", "sess-btn " + (WorkspaceRailOpen ? "sess-btn--active" : ""));
			builder.AddAttribute(86, "aria-pressed", WorkspaceRailOpen ? "true" : "false");
			builder.AddAttribute(87, "title", WorkspaceRailOpen ? "Hide workspace tools panel" : "Show workspace tools panel");
			builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleWorkspaceRail.InvokeAsync()));
			builder.AddContent(89, "Tools");
			builder.CloseElement();
		}

		// The overflow menu is a native details element with the summary as its toggle. Its
		// reference is captured for CloseMenuAsync.
		builder.OpenElement(90, "details");
		builder.AddAttribute(91, "class", "sess-menu");
		builder.AddElementReferenceCapture(92, value => _menu = value);
		builder.AddMarkupContent(93, "<summary class=\"sess-btn sess-menu__toggle\" aria-label=\"More session actions\" title=\"More\">⋯</summary>");

		builder.OpenElement(94, "div");
		builder.AddAttribute(95, "class", "sess-menu__list");

		builder.OpenElement(96, "button");
		builder.AddAttribute(97, "type", "button");
		builder.AddAttribute(98, "class", "sess-menu__item");
		builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSessionAsync));
		builder.AddContent(100, "New session");
		builder.CloseElement();

		builder.OpenElement(102, "button");
		builder.AddAttribute(103, "type", "button");
		builder.AddAttribute(104, "class", "sess-menu__item");
		// Fork is disabled while a run is in progress or when the parent reports it unavailable. A
		// false value makes Blazor leave out the disabled attribute.
		builder.AddAttribute(105, "disabled", IsRunning || ForkUnavailable);
		builder.AddAttribute(106, "title", "Start an independent chat with this conversation's saved history");
		builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ForkAsync));
		builder.AddContent(108, "Fork conversation");
		builder.CloseElement();

		// The divider and this group appear only when at least one of the four tool actions is
		// allowed. Each button is then added on its own flag.
		if (CanShowProjectCommands || CanShowPreview || CanShowCommands || CanShowTerminal)
		{
			builder.AddMarkupContent(109, "<div class=\"sess-menu__divider\" role=\"separator\"></div>");
			if (CanShowProjectCommands)
			{
				builder.OpenElement(110, "button");
				builder.AddAttribute(111, "type", "button");
				builder.AddAttribute(112, "class", "sess-menu__item");
				builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenProjectCommandsAsync));
				builder.AddContent(114, "Build / Run / Test");
				builder.CloseElement();
			}
			if (CanShowPreview)
			{
				builder.OpenElement(115, "button");
				builder.AddAttribute(116, "type", "button");
				builder.AddAttribute(117, "class", "sess-menu__item");
				builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPreviewAsync));
				builder.AddContent(119, "Preview");
				builder.CloseElement();
			}
			if (CanShowCommands)
			{
				builder.OpenElement(120, "button");
				builder.AddAttribute(121, "type", "button");
				builder.AddAttribute(122, "class", "sess-menu__item");
				builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCommandsAsync));
				builder.AddContent(124, "Run command");
				builder.CloseElement();
			}
			if (CanShowTerminal)
			{
				builder.OpenElement(125, "button");
				builder.AddAttribute(126, "type", "button");
				builder.AddAttribute(127, "class", "sess-menu__item");
				builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTerminalAsync));
				builder.AddContent(129, "Terminal");
				builder.CloseElement();
			}
		}

		// The checkbox shows the Temporary parameter, and its raw ChangeEventArgs is forwarded to
		// OnToggleTemporary. The visible state changes only after the parent updates Temporary.
		if (ShowTemporaryControl)
		{
			builder.AddMarkupContent(130, "<div class=\"sess-menu__divider\" role=\"separator\"></div>");
			builder.OpenElement(131, "label");
			builder.AddAttribute(132, "class", "sess-menu__toggle-row");
			builder.AddAttribute(133, "title", TemporaryTooltip);
			builder.AddMarkupContent(134, "<span class=\"sess-menu__toggle-copy\"><strong>Temporary chat</strong>\n                            <small>Memory off — won’t read or save personal memory for this chat.</small></span>");
			builder.OpenElement(135, "span");
			builder.AddAttribute(136, "class", "sc-toggle sc-toggle--compact");
			builder.OpenElement(137, "input");
			builder.AddAttribute(138, "type", "checkbox");
			builder.AddAttribute(139, "checked", Temporary);
			builder.AddAttribute(140, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToggleTemporary));
			builder.AddAttribute(141, "aria-label", "Temporary session (memory off)");
			builder.CloseElement();
			builder.AddMarkupContent(142, "<span class=\"sc-toggle__track\" aria-hidden=\"true\"></span>");
			builder.CloseElement();
			builder.CloseElement();
			// The link to memory settings is shown only when memory is off for all sessions, not
			// just this one.
			if (MemoryGloballyOff)
			{
				builder.AddMarkupContent(143, "<div class=\"sess-menu__note\">Personal memory is off. <a href=\"/settings/memory\">Settings &gt; Memory</a></div>");
			}
		}

		// These four calls close, in order, the menu list, the details element, the actions div,
		// and the outer header div.
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}
}
