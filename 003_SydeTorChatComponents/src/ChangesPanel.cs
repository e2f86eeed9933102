using System.Linq;

namespace SydeTor.Chat.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Shows a workspace's current changes: the changed files of its working tree, with a unified
/// diff view of the file selected in the list.
/// </summary>
/// <remarks>
/// The panel owns no workspace: the host supplies an <see cref="IChangesSource"/>, identifies the
/// inspected workspace with <see cref="RefreshToken"/> and renders the containing layout.
/// </remarks>
public class ChangesPanel : ComponentBase, IDisposable
{
	/// <summary>
	/// Reads the workspace's changed files and diffs. When the source instance or the refresh token
	/// changes, the panel reloads; a new source instance also clears the old workspace's state.
	/// </summary>
	[Parameter, EditorRequired]
	public IChangesSource? Source { get; set; }

	/// <summary>
	/// Identifies the inspected workspace. A change triggers a reload.
	/// </summary>
	[Parameter]
	public int RefreshToken { get; set; }

	/// <summary>
	/// Heading shown in the header when the status reports no branch.
	/// </summary>
	[Parameter]
	public string Title { get; set; } = "Changes";

	/// <summary>
	/// Accessible name of the <c>aside</c> region.
	/// </summary>
	[Parameter]
	public string AriaLabel { get; set; } = "Changes";

	/// <summary>
	/// Maximum number of lines the diff view renders.
	/// </summary>
	[Parameter]
	public int MaxDiffLines { get; set; } = 400;

	/// <summary>
	/// Changed files that are listed (at least one); beyond them, the overflow count is noted once.
	/// </summary>
	[Parameter]
	public int MaxFiles { get; set; } = 300;

	/// <summary>
	/// CSS class of the header's Refresh and Close buttons.
	/// </summary>
	[Parameter]
	public string ButtonClass { get; set; } = "chat-changes__btn";

	/// <summary>
	/// Notified when the panel's close button is activated; the button is shown only when a handler is bound.
	/// </summary>
	[Parameter]
	public EventCallback OnClose { get; set; }

	/// <summary>
	/// Notified with the number of changed files after a successful load.
	/// </summary>
	[Parameter]
	public EventCallback<int> OnCountChanged { get; set; }

	/// <summary>
	/// Optional fragment shown in the diff section below the selected file's path.
	/// </summary>
	[Parameter]
	public RenderFragment<ChangedFile>? FileActions { get; set; }

	/// <summary>
	/// Whether the source cut the shown diff at its size limit.
	/// </summary>
	private bool _diffTruncated;

	/// <summary>
	/// Whether the list is being loaded.
	/// </summary>
	private bool _loading;

	/// <summary>
	/// Whether the diff of the selected file is being loaded.
	/// </summary>
	private bool _diffLoading;

	/// <summary>
	/// Whether the panel can be collapsed into its header.
	/// </summary>
	[Parameter]
	public bool Collapsible { get; set; }

	/// <summary>
	/// Whether the panel is currently collapsed. Bindable via <see cref="CollapsedChanged"/>;
	/// set <see cref="Collapsed"/> directly to seed the initial state, uncontrolled otherwise.
	/// </summary>
	[Parameter]
	public bool Collapsed { get; set; }

	/// <summary>
	/// Notified when collapsing or expanding; two-way binding to <see cref="Collapsed"/>.
	/// </summary>
	[Parameter]
	public EventCallback<bool> CollapsedChanged { get; set; }

	/// <summary>
	/// The shown changes, or <c>null</c> while loading or on error.
	/// </summary>
	private ChangesSnapshot? _status;

	/// <summary>
	/// Error text from the last load; shown instead of the list.
	/// </summary>
	private string? _error;

	/// <summary>
	/// The changed file of the selected diff, or <c>null</c> while no diff is open.
	/// </summary>
	private ChangedFile? _selected;

	/// <summary>
	/// The diff of <see cref="_selected"/>, or <c>null</c> without a textual diff.
	/// </summary>
	private string? _diff;

	/// <summary>
	/// Error text of loading the diff.
	/// </summary>
	private string? _diffError;

	/// <summary>
	/// Starts below any real token, so the first parameter set always counts as a change and loads.
	/// </summary>
	private int _lastToken = int.MinValue;

	private bool _collapsedLocal;

	/// <summary>
	/// Collapsed seeds the local state only once; later values of the parameter are read only while
	/// bound.
	/// </summary>
	private bool _collapsedSeeded;

	private IChangesSource? _lastSource;

	/// <summary>
	/// Additional CSS class list on the <c>aside</c>.
	/// </summary>
	[Parameter]
	public string? Class { get; set; }

	/// <summary>
	/// Additional attributes (e.g. <c>data-testid</c>) render on the root element.
	/// </summary>
	[Parameter(CaptureUnmatchedValues = true)]
	public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

	private string RootClass => string.IsNullOrWhiteSpace(Class) ? "chat-changes" : $"chat-changes {Class}";

	/// <summary>
	/// Whether the panel is collapsed, either uncontrolled or per two-way binding.
	/// </summary>
	private bool IsCollapsed => Collapsible && (CollapsedChanged.HasDelegate ? Collapsed : _collapsedLocal);

	private static string CountLabel(int count) => count switch
	{
		0 => "clean",
		1 => "1 file",
		_ => $"{count} files"
	};

	/// <summary>
	/// Reloads the list when the source or the token changes.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		if (!_collapsedSeeded)
		{
			_collapsedLocal = Collapsed;
			_collapsedSeeded = true;
		}

		// Sources are compared by reference, so an equal but new instance still counts as a
		// different workspace.
		if (!ReferenceEquals(_lastSource, Source) || _lastToken != RefreshToken)
		{
			bool workspaceChanged = !ReferenceEquals(_lastSource, Source);
			_lastSource = Source;
			_lastToken = RefreshToken;
			if (workspaceChanged)
			{
				// The previous workspace's work is abandoned; the new one starts from empty.
				_cts.Cancel();
				_cts.Dispose();
				_cts = new CancellationTokenSource();
				_status = null;
				_selected = null;
				_diff = null;
				_diffError = null;
				_diffTruncated = false;
				_error = null;
			}

			await RefreshAsync();
		}
	}

	/// <summary>
	/// Reloads the changed files and, if one is selected, its diff.
	/// </summary>
	public async Task RefreshAsync()
	{
		IChangesSource? source = Source;
		if (source is null)
		{
			return;
		}

		// Each refresh takes a new generation; a slower earlier refresh that finishes later sees a
		// mismatch and leaves state and the loading flag alone.
		int gen = ++_gen;
		_loading = true;
		_error = null;
		// The token is captured now, so a workspace switch during the await cancels this read
		// rather than the next one.
		CancellationToken ct = _cts.Token;
		try
		{
			// The source runs on the thread pool so a synchronous source does not block the
			// renderer.
			ChangesSnapshot? status = await Task.Run(() => source.GetStatusAsync(ct), ct);
			if (gen != _gen)
			{
				return;
			}

			if (status is null)
			{
				_error = "The working tree status is unavailable.";
				_status = null;
			}
			else if (status.Error is not null)
			{
				_error = status.Error;
				_status = null;
			}
			else
			{
				_status = status;
			}

			// A selected diff is loaded again only if the file is still among the changes.
			if (_selected is not null && _status is not null)
			{
				// Files are matched by path, so the fresh entry replaces the stale one even when
				// its status changed.
				ChangedFile? still = _status.Files.FirstOrDefault(e => e.Path == _selected.Path);
				if (still is null)
				{
					_selected = null;
					_diff = null;
					_diffError = null;
				}
				else
				{
					_selected = still;
					// This await happens inside the try, so a diff cancelled by a workspace switch
					// also exits quietly.
					await LoadDiffAsync(still);
				}
			}
		}
		catch (OperationCanceledException)
		{
			// The workspace context changed while reading; the new context will reload.
			return;
		}
		catch (Exception ex)
		{
			if (gen == _gen)
			{
				_error = ex.Message;
				_status = null;
			}
		}
		finally
		{
			if (gen == _gen)
			{
				_loading = false;
			}
		}

		// The count goes out only for the newest refresh that produced a status, after the loading
		// flag has cleared.
		if (gen == _gen && _status is not null)
		{
			await OnCountChanged.InvokeAsync(_status.Files.Count);
		}
	}

	/// <summary>
	/// Selects a file from the list (open diff or close it when selected again).
	/// </summary>
	private async Task SelectAsync(ChangedFile entry)
	{
		if (_selected?.Path == entry.Path)
		{
			_selected = null;
			_diff = null;
			_diffError = null;
			// Raising the diff generation makes a diff still in flight for the closed file discard
			// its result.
			_diffGen++;
			return;
		}

		_selected = entry;
		await LoadDiffAsync(entry);
	}

	private int _gen;

	private int _diffGen;

	private CancellationTokenSource _cts = new();

	/// <summary>
	/// Loads the diff of a file; a diff raced against a newer selection is discarded.
	/// </summary>
	private async Task LoadDiffAsync(ChangedFile entry)
	{
		IChangesSource? source = Source;
		if (source is null)
		{
			return;
		}

		int gen = ++_diffGen;
		_diffLoading = true;
		_diff = null;
		_diffError = null;
		_diffTruncated = false;
		// Renders the loading state at once, before the read yields, so the previous diff is not
		// left on screen.
		StateHasChanged();
		CancellationToken ct = _cts.Token;
		try
		{
			ChangesDiff? diff = await Task.Run(() => source.GetDiffAsync(entry, ct), ct);
			// Both the generation and the path must still match; reselecting the same file after
			// closing it otherwise mixes results.
			if (gen == _diffGen && _selected?.Path == entry.Path)
			{
				_diff = diff?.Text;
				// A null diff counts as not truncated and, with null text, shows the "No textual
				// diff" message.
				_diffTruncated = diff?.Truncated ?? false;
			}
		}
		catch (OperationCanceledException)
		{
			// The workspace context changed while reading; a new context reloads from zero.
			return;
		}
		catch (Exception)
		{
			// A failure from a superseded request does not overwrite the newer diff's state.
			if (gen == _diffGen)
			{
				_diff = null;
				_diffError = "This file's diff could not be read. Refresh to try again.";
			}
		}
		finally
		{
			if (gen == _diffGen)
			{
				_diffLoading = false;
			}
		}
	}

	/// <summary>
	/// Toggles the collapsed state (uncontrolled or two-way bound).
	/// </summary>
	private async Task ToggleCollapsedAsync()
	{
		// The inverse of the effective state is sent, so a bound host gets the value it should
		// store.
		bool next = !IsCollapsed;
		if (CollapsedChanged.HasDelegate)
		{
			await CollapsedChanged.InvokeAsync(next);
		}
		else
		{
			_collapsedLocal = next;
		}
	}

	/// <summary>
	/// Cancels a running load so its results do not land after disposal.
	/// </summary>
	public void Dispose()
	{
		_cts.Cancel();
		_cts.Dispose();
	}

	/// <summary>
	/// Renders the header with branch, sync state and buttons, then the file list and the selected diff.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		bool collapsed = IsCollapsed;

		builder.OpenElement(0, "aside");
		builder.AddAttribute(1, "class", RootClass);
		builder.AddAttribute(2, "aria-label", AriaLabel);
		builder.AddMultipleAttributes(3, AdditionalAttributes);

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "chat-changes__head");
		if (Collapsible)
		{
			builder.OpenElement(6, "button");
			builder.AddAttribute(7, "type", "button");
			builder.AddAttribute(8, "class", "chat-changes__toggle");
			// aria-expanded mirrors the effective collapsed state, bound or local.
			builder.AddAttribute(9, "aria-expanded", collapsed ? "false" : "true");
			builder.AddAttribute(10, "aria-label", collapsed ? "Expand changes" : "Collapse changes");
			builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapsedAsync));
			builder.OpenElement(12, "span");
			builder.AddAttribute(13, "aria-hidden", "true");
			builder.AddContent(14, collapsed ? "▸" : "▾");
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "chat-changes__branch");
		ChangesSnapshot? status = _status;
		string? branch = status?.Branch;
		if (status is not null && branch is not null)
		{
			builder.OpenElement(17, "span");
			builder.AddAttribute(18, "class", "chat-changes__branch-name");
			builder.AddAttribute(19, "title", status.Upstream);
			builder.AddContent(20, branch);
			builder.CloseElement();
			if (status.Ahead > 0 || status.Behind > 0)
			{
				builder.OpenElement(21, "span");
				builder.AddAttribute(22, "class", "chat-changes__sync");
				builder.AddContent(23, status.Ahead > 0 ? $"+{status.Ahead} ahead" : string.Empty);
				builder.AddContent(24, " ");
				builder.AddContent(25, status.Behind > 0 ? $"{status.Behind} behind" : string.Empty);
				builder.CloseElement();
			}
		}
		else
		{
			builder.OpenElement(26, "span");
			builder.AddAttribute(27, "class", "chat-changes__branch-name");
			builder.AddContent(28, Title);
			builder.CloseElement();
		}

		if (collapsed && status is not null && status.Error is null)
		{
			builder.OpenElement(29, "span");
			builder.AddAttribute(30, "class", "chat-changes__count");
			builder.AddContent(31, CountLabel(status.Files.Count));
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.AddContent(32, " ");

		builder.OpenElement(33, "button");
		builder.AddAttribute(34, "type", "button");
		builder.AddAttribute(35, "class", ButtonClass);
		// Disabled while loading, so repeated clicks do not start refreshes that would only be
		// discarded.
		builder.AddAttribute(36, "disabled", _loading);
		builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
		builder.AddContent(38, _loading ? "Refreshing..." : "Refresh");
		builder.CloseElement();

		if (OnClose.HasDelegate)
		{
			builder.OpenElement(39, "button");
			builder.AddAttribute(40, "type", "button");
			builder.AddAttribute(41, "class", ButtonClass);
			builder.AddAttribute(42, "aria-label", "Close changes");
			builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
			builder.AddContent(44, "×");
			builder.CloseElement();
		}

		builder.CloseElement();

		if (!collapsed)
		{
			if (_error is not null)
			{
				builder.OpenElement(45, "div");
				builder.AddAttribute(46, "class", "chat-changes__error");
				builder.AddAttribute(47, "role", "alert");
				builder.AddContent(48, _error);
				builder.CloseElement();
			}
			else if (status is null)
			{
				builder.AddMarkupContent(49, "<div class=\"chat-changes__empty\">Loading...</div>");
			}
			else if (status.Files.Count == 0)
			{
				builder.AddMarkupContent(50, "<div class=\"chat-changes__empty\">Working tree clean.</div>");
			}
			else
			{
				// At least one file is always listed even when MaxFiles is zero or negative; for
				// example 305 files at 300 lists 300 and notes "and 5 more".
				int shown = Math.Max(1, MaxFiles);
				builder.OpenElement(51, "ul");
				builder.AddAttribute(52, "class", "chat-changes__list");
				foreach (ChangedFile file in status.Files.Take(shown))
				{
					bool isSelected = file.Path == _selected?.Path;
					builder.OpenElement(53, "li");
					builder.OpenElement(54, "button");
					builder.AddAttribute(55, "type", "button");
					builder.AddAttribute(56, "class", "chat-changes__file " + (isSelected ? "is-selected" : string.Empty));
					builder.AddAttribute(57, "aria-pressed", isSelected ? "true" : "false");
					// The loop variable is captured per iteration, so each button selects its own
					// file.
					builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(file)));
					builder.OpenElement(59, "span");
					builder.AddAttribute(60, "class", "chat-changes__code chat-changes__code--" + file.Kind);
					builder.AddContent(61, file.Status.Trim());
					builder.CloseElement();
					builder.AddContent(62, " ");
					builder.OpenElement(63, "span");
					builder.AddAttribute(64, "class", "chat-changes__path");
					builder.AddAttribute(65, "title", file.Path);
					builder.AddContent(66, file.Path);
					builder.CloseElement();
					builder.CloseElement();
					builder.CloseElement();
				}

				builder.CloseElement();

				if (status.Files.Count > shown)
				{
					builder.OpenElement(67, "div");
					builder.AddAttribute(68, "class", "chat-changes__more");
					builder.AddAttribute(69, "data-testid", "changes-more");
					builder.AddContent(70, "and ");
					builder.AddContent(71, status.Files.Count - shown);
					builder.AddContent(72, " more");
					builder.CloseElement();
				}
			}

			// The diff section is rendered even when the list shows an error, because the
			// selection may survive from an earlier load.
			ChangedFile? selected = _selected;
			if (selected is not null)
			{
				builder.OpenElement(73, "div");
				builder.AddAttribute(74, "class", "chat-changes__diff");
				builder.OpenElement(75, "div");
				builder.AddAttribute(76, "class", "chat-changes__diff-title");
				builder.AddContent(77, selected.Path);
				builder.CloseElement();
				if (FileActions is not null)
				{
					builder.AddContent(78, FileActions(selected));
				}

				if (_diffLoading)
				{
					builder.AddMarkupContent(79, "<div class=\"chat-changes__empty\">Loading diff...</div>");
				}
				else if (_diffError is not null)
				{
					builder.OpenElement(80, "div");
					builder.AddAttribute(81, "class", "chat-changes__error");
					builder.AddAttribute(82, "role", "alert");
					builder.AddContent(83, _diffError);
					builder.CloseElement();
				}
				else if (string.IsNullOrWhiteSpace(_diff))
				{
					builder.AddMarkupContent(84, "<div class=\"chat-changes__empty\">No textual diff (untracked or binary file).</div>");
				}
				else
				{
					builder.OpenComponent<DiffView>(85);
					builder.AddComponentParameter(86, "Diff", _diff);
					builder.AddComponentParameter(87, "MaxLines", MaxDiffLines);
					builder.CloseComponent();
					if (_diffTruncated)
					{
						builder.AddMarkupContent(88, "<div class=\"chat-changes__truncated\" data-testid=\"changes-truncated\">The diff was cut at its size limit; the rest is not shown.</div>");
					}
				}

				builder.CloseElement();
			}
		}

		builder.CloseElement();
	}
}
