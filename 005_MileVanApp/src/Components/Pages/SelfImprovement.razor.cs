/*
 * Renders a backlog of defect and feature items with controls for each item, plus a panel that
 * merges verified fixes and hands off to a relaunch helper for a rebuild. RefreshAsync is the one
 * read path. Worker Changed and reporter Reported events, the toolbar buttons and each item action
 * all end by calling it. It reloads the backlog off the dispatcher, filters and sorts it,
 * recomputes the shippable fixes, the rebuild plan and the relaunch status, and then re-renders.
 * OnInitializedAsync subscribes to both events only when the worker and the reporter both exist,
 * Dispose detaches those handlers, and BuildRenderTree draws everything from the fields these
 * methods set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using MileVan.App.Components.Shared;
using SydeTor.Coding.Observability;
using MileVan.Hosting;
using MileVan.Hosting.Improvement;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.App.Components.Pages;

/// <summary>
/// IDisposable lets the page detach the event handlers that OnInitializedAsync attached when the
/// component goes away.
/// </summary>
[Route("/self-improvement")]
public class SelfImprovement : ComponentBase, IDisposable
{
	/// <summary>
	/// Message from the last failed item action or Run now refusal; each action clears it first, so
	/// only the newest failure shows.
	/// </summary>
	private string? _error;
	/// <summary>
	/// Id of the single row showing its full details and evidence; null when none is open, so
	/// opening another row closes the previous one.
	/// </summary>
	private string? _expandedId;
	/// <summary>
	/// Id of the row whose Delete is waiting for confirmation; at most one row asks at a time.
	/// </summary>
	private string? _confirmDeleteId;
	/// <summary>
	/// When false, the list keeps Queued, Running, Fixed and NeedsHuman items; when true, every
	/// stage is listed. RefreshAsync copies it into a local at the start of each pass.
	/// </summary>
	private bool _showClosed;
	/// <summary>
	/// 0 idle, 1 a refresh is running, 2 a refresh is running and another was requested.
	/// </summary>
	private int _refreshState;

	/// <summary>
	/// Filtered, sorted snapshot from the last successful refresh pass; it is replaced whole, never
	/// edited in place.
	/// </summary>
	private List<SelfImprovementItem> _items = [];

	[Inject]
	private AppState State { get; set; } = default!;

	/// <summary>
	/// Read from the stored preferences on every render rather than cached on the page.
	/// </summary>
	private bool Paused => State.Preferences.Current.SelfImprovementPaused;

	/// <summary>
	/// Coalesces overlapping requests through _refreshState. The first caller moves 0 to 1 and runs
	/// passes, while a caller arriving meanwhile sets 2 and returns at once. After each pass the
	/// loop tries to move 1 to 0, and finding 2 instead means another request came in, so it runs
	/// one more pass. Example: three events during one pass leave the state at 2 and cause exactly
	/// one extra pass, not three.
	/// </summary>
	private async Task RefreshAsync()
	{
		var backlog = State.SelfImprovementBacklog;
		// Without a backlog there is nothing to read, and the page shows the not-available card
		// instead of a list.
		if (backlog is null)
		{
			return;
		}

		if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
		{
			Interlocked.Exchange(ref _refreshState, 2);
			return;
		}

		try
		{
			// Re-read on every pass: the revision that requested this pass is not what should be
			// on screen once the read lands.
			do
			{
				// Back to 1 before reading, so any request that arrives during this pass sets 2
				// again and is caught by the check at the end of the loop.
				Interlocked.Exchange(ref _refreshState, 1);
				// Captured so the background lambda filters with the value this pass started with,
				// even if the toggle flips during the read.
				var showClosed = _showClosed;
				// Listing, filtering and sorting run on the thread pool, and the result is
				// assigned back after the await. Items sort by the rank from Order, then newest
				// LastSeenUtc first, so a Running item seen yesterday still comes before a Queued
				// item seen a minute ago.
				_items = await Task.Run(async () =>
				{
					var items = await backlog.ListAsync();
					return items
						.Where(i => showClosed || i.Stage is SelfImprovementStage.Queued or SelfImprovementStage.Running or SelfImprovementStage.Fixed or SelfImprovementStage.NeedsHuman)
						.OrderBy(i => Order(i.Stage)).ThenByDescending(i => i.LastSeenUtc)
						.ToList();
				});
				var rebuild = State.SelfImprovementRebuild;
				if (rebuild is not null)
				{
					// Shippable means Fixed with a non-blank branch. The plan is computed only
					// when at least one item qualifies; a null plan keeps the ship button
					// disabled.
					_shippable = _items.Where(i => i.Stage == SelfImprovementStage.Fixed && !string.IsNullOrWhiteSpace(i.Branch)).ToList();
					_rebuildPlan = _shippable.Count > 0
						? await Task.Run(() => rebuild.Plan(OperatingSystem.IsWindows()))
						: null;
					// The relaunch status is read on every pass whether or not anything is
					// shippable, so the result of a finished rebuild stays visible.
					_relaunchStatus = await Task.Run(rebuild.ReadStatus);
				}
				StateHasChanged();
			} while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
		}
		catch (Exception exception)
		{
			// A request recorded during the failed pass is not run again here, because the state
			// drops straight to idle.
			DesktopHost.LogToFile($"Self-improvement refresh failed: {exception.Message}");
			// A failure still lets the next request retry.
			Interlocked.Exchange(ref _refreshState, 0);
		}
	}

	protected override async Task OnInitializedAsync()
	{
		// Both services must exist. Otherwise nothing is subscribed and no initial read happens,
		// so the list stays empty until an action refreshes it.
		if (State.SelfImprovement is not { } worker || State.SelfImprovementReporter is not { } reporter)
		{
			return;
		}
		worker.Changed += OnChanged;
		reporter.Reported += OnReported;
		await RefreshAsync();
	}

	/// <summary>
	/// InvokeAsync runs the refresh on the component's dispatcher whatever thread raised the event;
	/// the returned task is not awaited.
	/// </summary>
	private void OnChanged()
		=> _ = InvokeAsync(RefreshAsync);

	/// <summary>
	/// The reported item and the created flag are not used; any report triggers a full reload.
	/// </summary>
	private void OnReported(SelfImprovementItem item, bool created)
		=> _ = InvokeAsync(RefreshAsync);

	/// <summary>
	/// The guards run in order: rebuild service and loop present, no cycle running, no session turn
	/// running, then a fresh plan that is possible. A guard that fails leaves its message in
	/// _shipError and returns before any merge. The plan is recomputed here instead of reusing
	/// _rebuildPlan, so the checks reflect the state at the moment of the click.
	/// </summary>
	private async Task ShipAsync()
	{
		if (State.SelfImprovementRebuild is not { } rebuild || State.SelfImprovement is not { } loop)
		{
			return;
		}
		_shipError = null;

		if (loop.IsRunning)
		{
			_shipError = "A cycle is still running. Wait for it to finish first.";
			return;
		}
		if (State.AnyTurnRunning)
		{
			_shipError = "A session is still working. Stop it or wait for it to finish first.";
			return;
		}

		var plan = rebuild.Plan(OperatingSystem.IsWindows());
		if (!plan.Possible)
		{
			_shipError = plan.Message;
			return;
		}

		// While this is set, both confirm buttons are disabled, until the finally block clears it.
		_shipping = true;
		try
		{
			// The merge runs off Blazor's dispatcher.
			var outcomes = await Task.Run(() => rebuild.MergeVerifiedAsync(plan.RepositoryRoot));
			// Kept in a field, so the outcomes stay listed after the refresh below.
			_mergeOutcomes = outcomes.ToList();

			var merged = _mergeOutcomes.Where(o => o.Merged).Select(o => o.Item.Title).ToList();
			// With zero merges nothing is rebuilt; the confirmation resets, so shipping again
			// needs a fresh confirm.
			if (merged.Count == 0)
			{
				_shipError = "Nothing was merged, so Lanverel Code was not rebuilt. See the notes on each fix.";
				_confirmShip = false;
				await RefreshAsync();
				return;
			}

			// The script gets the plan, this process's id and the merged titles, and StartRelaunch
			// launches it before this process quits.
			var script = rebuild.WriteRelaunchScript(plan, Environment.ProcessId, merged, 180);
			rebuild.StartRelaunch(script);
			DesktopHost.LogToFile($"Self-improvement: merged {merged.Count} fix(es); relaunch helper started ({script}). Closing for the rebuild.");
			// Pauses 300 ms after starting the helper, then quits the desktop app.
			await Task.Delay(300);
			DesktopPlatform.Quit();
		}
		catch (Exception exception)
		{
			// Any exception from planning, merging or launching shows in the ship panel; the
			// confirmation closes and the list reloads.
			_shipError = exception.Message;
			_confirmShip = false;
			await RefreshAsync();
		}
		finally
		{
			_shipping = false;
		}
	}

	/// <summary>
	/// Set by RefreshAsync only while something is shippable, and null otherwise. It drives the
	/// plan message and whether the ship button is enabled.
	/// </summary>
	private RebuildPlan? _rebuildPlan;
	/// <summary>
	/// Latest status read from the rebuild service on each refresh; a non-null value makes the
	/// rebuild panel appear even when nothing is shippable.
	/// </summary>
	private RelaunchStatus? _relaunchStatus;
	/// <summary>The merge outcomes from the last Ship, kept until the next one so a result does not vanish on refresh.</summary>
	private List<MergeOutcome> _mergeOutcomes = [];
	/// <summary>
	/// Error shown only inside the ship panel, kept apart from _error.
	/// </summary>
	private string? _shipError;
	/// <summary>
	/// Two-step ship: the first button sets this, which swaps it for the warning and the Merge and
	/// Cancel pair.
	/// </summary>
	private bool _confirmShip;
	private bool _shipping;
	private List<SelfImprovementItem> _shippable = [];

	/// <summary>
	/// Stores the flag in preferences and then wakes the loop if it exists; the toggle reflects the
	/// stored preference.
	/// </summary>
	private void SetPaused(bool paused)
	{
		State.Preferences.Update(p => p.SelfImprovementPaused = paused);
		State.SelfImprovement?.Wake();
	}

	/// <summary>
	/// Wakes the loop and starts a refresh without awaiting it; a refresh already in flight absorbs
	/// this as one pending pass.
	/// </summary>
	private void CheckNow()
	{
		State.SelfImprovement?.Wake();
		_ = RefreshAsync();
	}

	/// <summary>
	/// Starts the item off the dispatcher. A result with Started false carries the reason, which
	/// goes to _error. The list reloads whether the run started, was refused or threw.
	/// </summary>
	private async Task RunNowAsync(SelfImprovementItem item)
	{
		if (State.SelfImprovement is not { } loop)
		{
			return;
		}
		_error = null;
		try
		{
			var result = await Task.Run(() => loop.RunNowAsync(item.Id));
			if (!result.Started)
			{
				_error = result.Message;
			}
		}
		catch (Exception exception)
		{
			_error = exception.Message;
		}
		await RefreshAsync();
	}

	/// <summary>
	/// Backs the Requeue and Dismiss buttons. The update passes the revision the row was rendered
	/// with as expectedRevision, and the callback sees the stored item. If that item is Running by
	/// then, the callback returns null rather than a changed copy; otherwise it returns a copy with
	/// the new stage and note and Owner cleared. Example: Dismiss on a Queued row that the loop
	/// picked up meanwhile gets null from the callback.
	/// </summary>
	private async Task SetStageAsync(SelfImprovementItem item, SelfImprovementStage stage, string note)
	{
		if (State.SelfImprovementBacklog is { } backlog)
		{
			_error = null;
			try
			{
				await Task.Run(() => backlog.UpdateAsync(item.Id,
					fresh => fresh.Stage == SelfImprovementStage.Running ? null : fresh with { Stage = stage, Note = note, Owner = null },
					expectedRevision: item.Revision));
				// The loop is woken only after a successful update; both catch paths just show the
				// message.
				State.SelfImprovement?.Wake();
			}
			catch (SelfImprovementConflictException exception)
			{
				_error = exception.Message;
			}
			catch (Exception exception)
			{
				_error = exception.Message;
			}
		}
		// The refresh runs even when the backlog is missing or the update failed, so the row shows
		// the stored state.
		await RefreshAsync();
	}

	private async Task DeleteAsync(SelfImprovementItem item)
	{
		if (State.SelfImprovementBacklog is not { } backlog)
		{
			return;
		}
		_error = null;
		// Cleared first, so the Delete and Keep pair goes away whether or not the delete succeeds.
		_confirmDeleteId = null;
		try
		{
			await Task.Run(() => backlog.DeleteAsync(item.Id));
		}
		catch (Exception exception)
		{
			_error = exception.Message;
		}
		await RefreshAsync();
	}

	/// <summary>
	/// Sort rank used by RefreshAsync: Running first, then Queued, NeedsHuman, Fixed and Merged,
	/// with every other stage, such as Dismissed, last at 5.
	/// </summary>
	private static int Order(SelfImprovementStage stage) => stage switch
	{
		SelfImprovementStage.Running => 0,
		SelfImprovementStage.Queued => 1,
		SelfImprovementStage.NeedsHuman => 2,
		SelfImprovementStage.Fixed => 3,
		SelfImprovementStage.Merged => 4,
		_ => 5,
	};

	/// <summary>
	/// CSS modifier for the status dot; Fixed, Merged and any unlisted stage share the idle style.
	/// </summary>
	private static string DotClass(SelfImprovementItem i) => i.Stage switch
	{
		SelfImprovementStage.Running => "sc-agent__dot--running",
		SelfImprovementStage.Queued => "sc-agent__dot--queued",
		SelfImprovementStage.NeedsHuman => "sc-agent__dot--failed",
		SelfImprovementStage.Dismissed => "sc-agent__dot--interrupted",
		_ => "sc-agent__dot--idle",
	};

	/// <summary>
	/// Defect gets the warning chip; every other kind gets the accent chip.
	/// </summary>
	private static string KindChip(SelfImprovementItem i) => i.Kind is SelfImprovementKind.Defect ? "sc-chip--warn" : "sc-chip--accent";

	/// <summary>
	/// Queued, Running and any unlisted stage get an empty modifier and render as a plain chip.
	/// </summary>
	private static string StageChip(SelfImprovementItem i) => i.Stage switch
	{
		SelfImprovementStage.Fixed or SelfImprovementStage.Merged => "sc-chip--ok",
		SelfImprovementStage.NeedsHuman => "sc-chip--warn",
		SelfImprovementStage.Dismissed => "sc-chip--off",
		_ => "",
	};

	/// <summary>
	/// The fallback arm labels every stage not listed above as dismissed.
	/// </summary>
	private static string StageLabel(SelfImprovementItem i) => i.Stage switch
	{
		SelfImprovementStage.Queued => "queued",
		SelfImprovementStage.Running => "working",
		SelfImprovementStage.Fixed => "fix ready on branch",
		SelfImprovementStage.Merged => "merged",
		SelfImprovementStage.NeedsHuman => "needs you",
		_ => "dismissed",
	};

	/// <summary>
	/// Removes both handlers separately. Removing a handler that was never added is a no-op, so an
	/// early return in OnInitializedAsync needs no tracking here.
	/// </summary>
	public void Dispose()
	{
		if (State.SelfImprovement is { } loop)
		{
			loop.Changed -= OnChanged;
		}
		if (State.SelfImprovementReporter is { } reporter)
		{
			reporter.Reported -= OnReported;
		}
	}

	/// <summary>
	/// Hand-written render tree. Each sequence number is a fixed constant tied to its source
	/// position, which Blazor uses to diff renders, so the numbers must stay unique and increasing
	/// within this method. A loop body reuses the same numbers for every item.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// The title fragment builds into its own builder, so its sequence 2 is separate from the
		// page's numbering.
		RenderFragment pageTitle = title => title.AddContent(2, "Self-improvement - Lanverel Code");
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", pageTitle);
		builder.CloseComponent();

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "sc-page");

		builder.OpenElement(6, "header");
		builder.AddAttribute(7, "class", "sc-topbar");
		builder.AddMarkupContent(8, "<div><h1 class=\"sc-topbar__title\">Self-improvement</h1>\n            <p class=\"sc-topbar__copy\">Defects Lanverel Code hit and features people asked it for. While nobody is using Lanverel Code, each one gets an isolated worktree, a coding session, and the build and test checks; a verified fix lands on its own branch.</p></div>");
		// The toolbar appears only when the loop exists.
		if (State.SelfImprovement is not null)
		{
			builder.OpenElement(9, "div");
			builder.AddAttribute(10, "class", "sc-topbar__actions");

			builder.OpenElement(11, "label");
			builder.AddAttribute(12, "class", "sc-toggle");
			builder.AddAttribute(13, "title", Paused ? "Allow the loop when enabled in Settings" : "Pause the loop (items stay queued)");
			builder.OpenElement(14, "input");
			builder.AddAttribute(15, "type", "checkbox");
			// Checked means not paused. Unchecking sends e.Value false, so SetPaused(!false)
			// stores paused as true.
			builder.AddAttribute(16, "checked", !Paused);
			builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPaused(!(e.Value is true))));
			builder.AddAttribute(18, "aria-label", "Allow loop when enabled in Settings");
			builder.CloseElement();
			builder.AddMarkupContent(19, " <span class=\"sc-toggle__track\"></span> ");
			builder.OpenElement(20, "span");
			builder.AddContent(21, Paused ? "Paused" : "Not paused");
			builder.CloseElement();
			builder.CloseElement();

			builder.AddMarkupContent(22, " ");
			builder.OpenElement(23, "button");
			builder.AddAttribute(24, "type", "button");
			builder.AddAttribute(25, "class", "sc-btn");
			builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckNow));
			builder.AddContent(27, "Check now");
			builder.CloseElement();

			builder.AddMarkupContent(28, " ");
			builder.OpenElement(29, "button");
			builder.AddAttribute(30, "type", "button");
			// The button takes the primary style while closed items are shown.
			builder.AddAttribute(31, "class", "sc-btn " + (_showClosed ? "sc-btn--primary" : ""));
			builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
			{
				// Flips the filter, then refreshes without awaiting; the list re-renders when that
				// pass finishes.
				_showClosed = !_showClosed;
				_ = RefreshAsync();
			}));
			builder.AddContent(33, _showClosed ? "Showing all" : "Open only");
			builder.CloseElement();

			builder.CloseElement();
		}
		builder.CloseElement();

		if (_error is not null)
		{
			builder.OpenElement(34, "div");
			builder.AddAttribute(35, "class", "sc-notice sc-notice--error");
			builder.AddAttribute(36, "role", "status");
			builder.AddContent(37, _error);
			builder.CloseElement();
		}

		// If either service is missing, the not-available card replaces the status and the list.
		if (State.SelfImprovement is not { } worker || State.SelfImprovementBacklog is null)
		{
			builder.AddMarkupContent(38, "<section class=\"sc-card sc-empty\"><div class=\"sc-empty__title\">Not available in this build</div>\n            <p class=\"sc-muted\">Self-improvement is a developer feature of Debug builds of Lanverel Code run from its source checkout. This build does not include it.</p></section>");
		}
		else
		{
			builder.OpenElement(39, "section");
			builder.AddAttribute(40, "class", "sc-card");
			builder.AddMarkupContent(41, "<div class=\"sc-card__title\">Status</div>\n            ");
			builder.OpenElement(42, "p");
			builder.AddAttribute(43, "class", "sc-muted");
			builder.AddContent(44, worker.Status);
			builder.CloseElement();
			// One line for each reason the loop gives for waiting.
			foreach (var reason in worker.WaitingReasons)
			{
				builder.OpenElement(45, "p");
				builder.AddAttribute(46, "class", "sc-muted sc-note");
				builder.AddContent(47, reason);
				builder.CloseElement();
			}
			// The link appears only while the loop reports an active session.
			if (worker.ActiveSessionId is { } activeSessionId)
			{
				builder.OpenElement(48, "p");
				builder.OpenElement(49, "a");
				builder.AddAttribute(50, "href", AppNavigation.SessionUrl(activeSessionId));
				builder.AddContent(51, "Open the running cycle's session");
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();

			// The panel appears only with the rebuild service and at least one of: shippable
			// fixes, a relaunch status, or merge outcomes from the last ship.
			if (State.SelfImprovementRebuild is not null
				&& (_shippable.Count > 0 || _relaunchStatus is not null || _mergeOutcomes.Count > 0))
			{
				builder.OpenElement(52, "section");
				builder.AddAttribute(53, "class", "sc-card");
				builder.AddMarkupContent(54, "<div class=\"sc-card__title\">Build and relaunch</div>");

				if (_relaunchStatus is { } status)
				{
					builder.OpenElement(55, "p");
					builder.AddAttribute(56, "class", "sc-muted sc-note");
					builder.AddMarkupContent(57, "\n                        Last rebuild ");
					builder.AddContent(58, AppNavigation.RelativeTime(status.StartedUtc));
					builder.AddMarkupContent(59, ":\n                        ");
					// Exit code 0 reads as success and any other code is shown, so exit 1 gives
					// "build failed (exit 1)".
					builder.AddContent(60, status.InProgress
						? "in progress"
						: status.BuildExitCode == 0 ? "build succeeded" : $"build failed (exit {status.BuildExitCode})");
					if (status.Merged.Count > 0)
					{
						builder.OpenElement(61, "span");
						builder.AddMarkupContent(62, " · merged ");
						builder.AddContent(63, status.Merged.Count);
						builder.AddContent(64, " fix");
						// Plural suffix: 1 gives "fix", 2 gives "fixes".
						builder.AddContent(65, status.Merged.Count == 1 ? "" : "es");
						builder.CloseElement();
					}
					builder.OpenElement(66, "span");
					builder.AddMarkupContent(67, " · log: ");
					builder.OpenElement(68, "span");
					builder.AddAttribute(69, "class", "sc-input--mono");
					builder.AddContent(70, status.LogPath);
					builder.CloseElement();
					builder.CloseElement();
					builder.CloseElement();
				}

				if (_shippable.Count > 0)
				{
					builder.OpenElement(71, "p");
					builder.AddAttribute(72, "class", "sc-muted");
					builder.AddContent(73, _shippable.Count);
					builder.AddContent(74, " verified fix");
					builder.AddContent(75, _shippable.Count == 1 ? "" : "es");
					builder.AddContent(76, " ready on branches. Merging puts them into the source checkout; Lanverel Code then closes, rebuilds itself and starts again on the new build.");
					builder.CloseElement();

					builder.AddMarkupContent(77, " ");
					builder.OpenElement(78, "ul");
					builder.AddAttribute(79, "class", "sc-muted sc-note");
					foreach (var fix in _shippable)
					{
						builder.OpenElement(80, "li");
						builder.AddContent(81, fix.Title);
						builder.AddContent(82, " ");
						builder.OpenElement(83, "span");
						builder.AddAttribute(84, "class", "sc-input--mono");
						builder.AddContent(85, "(");
						builder.AddContent(86, fix.Branch);
						builder.AddContent(87, ")");
						builder.CloseElement();
						builder.CloseElement();
					}
					builder.CloseElement();

					builder.AddMarkupContent(88, " ");
					builder.OpenElement(89, "p");
					builder.AddAttribute(90, "class", "sc-muted sc-note");
					// The plan message shows whether or not the plan is possible; with no plan the
					// paragraph is empty.
					builder.AddContent(91, _rebuildPlan?.Message);
					builder.CloseElement();

					// The plan description shows only when the plan can be carried out.
					if (_rebuildPlan is { Possible: true })
					{
						builder.OpenElement(92, "p");
						builder.AddAttribute(93, "class", "sc-muted sc-note sc-input--mono");
						builder.AddContent(94, _rebuildPlan.Describe());
						builder.CloseElement();
					}

					if (_shipError is not null)
					{
						builder.OpenElement(95, "div");
						builder.AddAttribute(96, "class", "sc-notice sc-notice--error");
						builder.AddAttribute(97, "role", "status");
						builder.AddContent(98, _shipError);
						builder.CloseElement();
					}

					// In the confirm state, both buttons are disabled while _shipping is set, so a
					// second click cannot start another merge.
					if (_confirmShip)
					{
						builder.AddMarkupContent(99, "<p class=\"sc-muted\">Any session, agent or cycle still running will be stopped when Lanverel Code closes. Continue?</p>\n                        ");
						builder.OpenElement(100, "div");
						builder.AddAttribute(101, "class", "sc-row");
						builder.OpenElement(102, "button");
						builder.AddAttribute(103, "type", "button");
						builder.AddAttribute(104, "class", "sc-btn sc-btn--primary");
						builder.AddAttribute(105, "disabled", _shipping);
						builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShipAsync));
						builder.AddContent(107, "Merge, rebuild and relaunch");
						builder.CloseElement();
						builder.AddMarkupContent(108, " ");
						builder.OpenElement(109, "button");
						builder.AddAttribute(110, "type", "button");
						builder.AddAttribute(111, "class", "sc-btn");
						builder.AddAttribute(112, "disabled", _shipping);
						builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmShip = false; }));
						builder.AddContent(114, "Cancel");
						builder.CloseElement();
						builder.CloseElement();
					}
					else
					{
						builder.OpenElement(115, "button");
						builder.AddAttribute(116, "type", "button");
						builder.AddAttribute(117, "class", "sc-btn sc-btn--primary");
						// Disabled while shipping, or when the cached plan is absent or not
						// possible.
						builder.AddAttribute(118, "disabled", _shipping || _rebuildPlan is not { Possible: true });
						builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmShip = true; }));
						builder.AddContent(120, "Build and relaunch Lanverel Code");
						builder.CloseElement();
					}
				}

				// Outcomes from the last ship stay listed, merged or not, until the next ship
				// replaces them.
				foreach (var outcome in _mergeOutcomes)
				{
					builder.OpenElement(121, "div");
					builder.AddAttribute(122, "class", "sc-muted sc-note");
					builder.AddContent(123, outcome.Merged ? "✓" : "✗");
					builder.AddContent(124, " ");
					builder.AddContent(125, outcome.Item.Title);
					builder.AddContent(126, ": ");
					builder.AddContent(127, outcome.Message);
					builder.CloseElement();
				}

				builder.CloseElement();
			}

			// The empty title depends on the filter: "Nothing open" when closed items are hidden.
			if (_items.Count == 0)
			{
				builder.OpenElement(128, "section");
				builder.AddAttribute(129, "class", "sc-card sc-empty");
				builder.OpenElement(130, "div");
				builder.AddAttribute(131, "class", "sc-empty__title");
				builder.AddContent(132, _showClosed ? "Nothing here yet" : "Nothing open");
				builder.CloseElement();
				builder.AddMarkupContent(134, "<p class=\"sc-muted\">Defects show up when a turn, a tool or the app fails in Lanverel Code's own code. Feature requests show up when you ask Lanverel Code for something it cannot do, or type a command that does not exist.</p>");
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(135, "section");
				builder.AddAttribute(136, "class", "sc-card");
				builder.OpenElement(137, "div");
				builder.AddAttribute(138, "class", "sc-list");
				// Rows follow the order RefreshAsync produced.
				foreach (var item in _items)
				{
					builder.OpenElement(139, "div");
					builder.AddAttribute(140, "class", "sc-list__row sc-agent");

					builder.OpenElement(141, "span");
					builder.AddAttribute(142, "class", "sc-agent__dot " + DotClass(item));
					builder.AddAttribute(143, "title", item.Stage);
					builder.CloseElement();

					builder.AddMarkupContent(144, " ");
					builder.OpenElement(145, "div");
					builder.AddAttribute(146, "class", "sc-grow sc-agent__text");
					builder.OpenElement(147, "span");
					builder.AddAttribute(148, "class", "sc-agent__title");
					builder.AddAttribute(149, "title", item.Details);
					builder.AddContent(150, item.Title);
					builder.CloseElement();

					builder.AddMarkupContent(151, " ");
					builder.OpenElement(152, "div");
					builder.AddAttribute(153, "class", "sc-agent__meta");
					builder.OpenElement(154, "span");
					builder.AddAttribute(155, "class", "sc-chip " + KindChip(item));
					builder.AddContent(156, item.Kind == SelfImprovementKind.Defect ? "defect" : "feature");
					builder.CloseElement();
					builder.AddMarkupContent(157, " ");
					builder.OpenElement(158, "span");
					builder.AddAttribute(159, "class", "sc-chip " + StageChip(item));
					builder.AddContent(160, StageLabel(item));
					builder.CloseElement();
					// The occurrence count shows only from 2 up, and the attempt count below only
					// from 1 up.
					if (item.Occurrences > 1)
					{
						builder.OpenElement(161, "span");
						builder.AddContent(162, "seen ");
						builder.AddContent(163, item.Occurrences);
						builder.AddContent(164, " times");
						builder.CloseElement();
					}
					builder.OpenElement(165, "span");
					builder.AddContent(166, AppNavigation.RelativeTime(item.LastSeenUtc));
					builder.CloseElement();
					if (!string.IsNullOrEmpty(item.Source))
					{
						builder.OpenElement(167, "span");
						builder.AddContent(168, item.Source);
						builder.CloseElement();
					}
					if (item.Attempts > 0)
					{
						builder.OpenElement(169, "span");
						builder.AddContent(170, item.Attempts);
						builder.AddContent(171, " attempt");
						builder.AddContent(172, item.Attempts == 1 ? "" : "s");
						builder.CloseElement();
					}
					if (item.SessionId is { } sessionId)
					{
						builder.OpenElement(173, "a");
						builder.AddAttribute(174, "href", AppNavigation.SessionUrl(sessionId));
						builder.AddContent(175, "Open session");
						builder.CloseElement();
					}
					// The branch is shown with its commit as the tooltip.
					if (item.Branch is { } branch)
					{
						builder.OpenElement(176, "span");
						builder.AddAttribute(177, "class", "sc-input--mono");
						builder.AddAttribute(178, "title", item.Commit);
						builder.AddContent(179, branch);
						builder.CloseElement();
					}
					builder.CloseElement();

					builder.AddMarkupContent(180, " ");
					builder.OpenComponent<RepairTimeline>(181);
					// The timeline is built from the item alone; the second argument is null here.
					builder.AddComponentParameter(182, "Progress", RepairProgressView.From(item, null));
					builder.CloseComponent();

					if (!string.IsNullOrEmpty(item.Note))
					{
						builder.OpenElement(183, "div");
						builder.AddAttribute(184, "class", "sc-muted sc-note");
						builder.AddContent(185, item.Note);
						builder.CloseElement();
					}

					// Only the one expanded row renders its details and, when present, its
					// evidence.
					if (_expandedId == item.Id)
					{
						builder.OpenElement(186, "pre");
						builder.AddAttribute(187, "class", "sc-muted sc-note");
						builder.AddAttribute(188, "style", "white-space:pre-wrap;overflow-wrap:anywhere");
						builder.AddContent(189, item.Details);
						builder.CloseElement();
						if (!string.IsNullOrEmpty(item.Evidence))
						{
							builder.OpenElement(190, "pre");
							builder.AddAttribute(191, "class", "sc-muted sc-note");
							builder.AddAttribute(192, "style", "white-space:pre-wrap;overflow-wrap:anywhere");
							builder.AddContent(193, item.Evidence);
							builder.CloseElement();
						}
					}
					builder.CloseElement();

					builder.AddMarkupContent(194, " ");
					builder.OpenElement(195, "button");
					builder.AddAttribute(196, "type", "button");
					builder.AddAttribute(197, "class", "sc-btn sc-btn--sm");
					builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
					{
						// Clicking the open row closes it; clicking another row moves the
						// expansion there.
						_expandedId = _expandedId == item.Id ? null : item.Id;
					}));
					builder.AddContent(199, _expandedId == item.Id ? "Less" : "Details");
					builder.CloseElement();

					// Buttons depend on stage. Run now appears for Queued, NeedsHuman and
					// Dismissed and is disabled while the loop runs. Requeue appears for
					// NeedsHuman and Dismissed, Dismiss for Queued and NeedsHuman, and Delete for
					// Fixed, Merged and Dismissed. A Running row gets none of these, only Details.
					if (item.Stage is SelfImprovementStage.Queued or SelfImprovementStage.NeedsHuman or SelfImprovementStage.Dismissed)
					{
						builder.OpenElement(200, "button");
						builder.AddAttribute(201, "type", "button");
						builder.AddAttribute(202, "class", "sc-btn sc-btn--sm");
						builder.AddAttribute(203, "disabled", worker.IsRunning);
						// The lambda captures this iteration's item, so each row's button acts on
						// its own item.
						builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunNowAsync(item)));
						builder.AddContent(205, "Run now");
						builder.CloseElement();
					}

					if (item.Stage is SelfImprovementStage.NeedsHuman or SelfImprovementStage.Dismissed)
					{
						builder.OpenElement(206, "button");
						builder.AddAttribute(207, "type", "button");
						builder.AddAttribute(208, "class", "sc-btn sc-btn--sm");
						builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStageAsync(item, SelfImprovementStage.Queued, "Requeued by you.")));
						builder.AddContent(210, "Requeue");
						builder.CloseElement();
					}

					if (item.Stage is SelfImprovementStage.Queued or SelfImprovementStage.NeedsHuman)
					{
						builder.OpenElement(211, "button");
						builder.AddAttribute(212, "type", "button");
						builder.AddAttribute(213, "class", "sc-btn sc-btn--sm");
						builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStageAsync(item, SelfImprovementStage.Dismissed, "Dismissed by you.")));
						builder.AddContent(215, "Dismiss");
						builder.CloseElement();
					}

					if (item.Stage is SelfImprovementStage.Fixed or SelfImprovementStage.Merged or SelfImprovementStage.Dismissed)
					{
						// Two-step delete: the first click records this row's id, then Delete
						// removes the item and Keep clears the id.
						if (_confirmDeleteId == item.Id)
						{
							builder.OpenElement(216, "button");
							builder.AddAttribute(217, "type", "button");
							builder.AddAttribute(218, "class", "sc-btn sc-btn--danger sc-btn--sm");
							builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(item)));
							builder.AddContent(220, "Delete");
							builder.CloseElement();
							builder.AddMarkupContent(221, " ");
							builder.OpenElement(222, "button");
							builder.AddAttribute(223, "type", "button");
							builder.AddAttribute(224, "class", "sc-btn sc-btn--sm");
							builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteId = null; }));
							builder.AddContent(226, "Keep");
							builder.CloseElement();
						}
						else
						{
							builder.OpenElement(227, "button");
							builder.AddAttribute(228, "type", "button");
							builder.AddAttribute(229, "class", "sc-btn sc-btn--sm");
							builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteId = item.Id; }));
							builder.AddContent(231, "Delete");
							builder.CloseElement();
						}
					}

					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();
			}
		}

		// Closes the outer sc-page div opened at the top of the method.
		builder.CloseElement();
	}
}
