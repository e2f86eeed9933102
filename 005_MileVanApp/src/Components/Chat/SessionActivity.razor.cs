/*
 * Code-behind for a Blazor card that shows a chat session's current activity and live progress:
 * plan steps, changed files, step count, model, cost and elapsed time. The parameters feed
 * computed flags that decide which rows render and whether the inline card may collapse.
 * OnParametersSet clears any manual expand choice whenever the busy state flips. Static helpers
 * format file names, step markers and durations for the markup.
 */
using Microsoft.AspNetCore.Components;
using SydeTor.Coding.Files;
using SydeTor.Coding.Planning;

namespace MileVan.App.Components.Chat;

public partial class SessionActivity : ComponentBase
{
	[Parameter, EditorRequired]
	public SessionActivityView Activity { get; set; } = null!;

	[Parameter]
	public string? InboxUrl { get; set; }

	[Parameter]
	public string? ReviewUrl { get; set; }

	[Parameter]
	public RenderFragment? Controls { get; set; }

	[Parameter]
	public ConversationPlan? Plan { get; set; }

	[Parameter]
	public IReadOnlyList<LiveFileChange>? LiveFiles { get; set; }

	[Parameter]
	public int CompletedTools { get; set; }

	[Parameter]
	public string? ModelName { get; set; }

	[Parameter]
	public decimal? ReportedCostUsd { get; set; }

	[Parameter]
	public TimeSpan? Elapsed { get; set; }

	[Parameter]
	public EventCallback<string> OnOpenFile { get; set; }

	[Parameter]
	public EventCallback OnOpenChanges { get; set; }

	[Parameter]
	public bool Inline { get; set; }

	[Parameter]
	public bool ShowUpdatePreview { get; set; } = true;

	private bool HasPlan => Plan is { Total: > 0 };
	private bool HasFiles => LiveFiles is { Count: > 0 };
	/// <summary>Whether the live telemetry row (plan, files, step, model, cost, elapsed time) has anything to show.</summary>
	private bool HasLiveProgress =>
		HasPlan || HasFiles || CompletedTools > 0 || !string.IsNullOrWhiteSpace(ModelName)
		|| ReportedCostUsd is not null || Elapsed is { TotalSeconds: >= 1 };

	/// <summary>
	/// The update preview counts as a detail only if it differs from the placeholder text, unless
	/// there is no live progress row, in which case even the placeholder is worth showing.
	/// </summary>
	private bool HasCollapsibleDetails =>
		HasPlan || HasFiles || !string.IsNullOrWhiteSpace(Activity.PlanStep)
		|| (ShowUpdatePreview && (!HasLiveProgress || !string.Equals(Activity.Update, "No progress update recorded yet.", StringComparison.Ordinal)))
		|| Activity.ActionStartedAt is not null || Activity.RecordedAt is not null || Activity.PlanRecordedAt is not null || Activity.RetryAt is not null || InboxUrl is not null;

	private bool CanCollapse => Inline && !Activity.NeedsInspection && HasCollapsibleDetails;
	/// <summary>
	/// With no user choice, the card is expanded while busy and collapsed when idle; an explicit
	/// toggle overrides this until the next busy transition.
	/// </summary>
	private bool Collapsed => CanCollapse && !(_userExpanded ?? Activity.Busy);

	/// <summary>Whether the user explicitly expanded the card; null means follow the busy-state default.</summary>
	private bool? _userExpanded;
	private bool _lastBusy;
	private bool _initialized;

	protected override void OnParametersSet()
	{
		// The first parameter set only records the busy state, so the initial render starts from
		// the default rather than counting as a transition.
		if (!_initialized)
		{
			_initialized = true;
			_lastBusy = Activity.Busy;
			return;
		}

		if (_lastBusy != Activity.Busy)
		{
			// Busy transitions reset to the busy-state default.
			_lastBusy = Activity.Busy;
			_userExpanded = null;
		}
	}

	/// <summary>
	/// Storing the current Collapsed value inverts the view: a collapsed card records true
	/// (expanded), and an expanded one records false.
	/// </summary>
	private void ToggleCard() => _userExpanded = Collapsed;

	/// <summary>
	/// For example, 2 of 3 completed gives round(66.67) = 67; the clamp keeps the value in 0–100 if
	/// CompletedCount exceeds Total.
	/// </summary>
	private int ProgressPercent => Plan is { Total: > 0 }
		? Math.Clamp((int)Math.Round(100.0 * Plan.CompletedCount / Plan.Total), 0, 100)
		: 0;

	private bool _stepsExpanded = true;
	private bool _filesExpanded = true;

	/// <summary>
	/// Each of these three properties builds a new filtered array on every access, and yields an
	/// empty list when LiveFiles is null.
	/// </summary>
	private IReadOnlyList<LiveFileChange> CreatedFiles =>
		LiveFiles?.Where(f => f.Kind == LiveFileChangeKind.Created).ToArray() ?? [];

	private IReadOnlyList<LiveFileChange> UpdatedFiles =>
		LiveFiles?.Where(f => f.Kind == LiveFileChangeKind.Updated).ToArray() ?? [];

	private IReadOnlyList<LiveFileChange> DeletedFiles =>
		LiveFiles?.Where(f => f.Kind == LiveFileChangeKind.Deleted).ToArray() ?? [];

	private void ToggleSteps() => _stepsExpanded = !_stepsExpanded;
	private void ToggleFiles() => _filesExpanded = !_filesExpanded;
	private static string ShortName(string path)
	{
		var normalized = path.Replace('\\', '/');
		var slash = normalized.LastIndexOf('/');
		// "src\app\Main.cs" gives "Main.cs". With no slash, or a trailing one such as "dir/", the
		// whole normalized path is returned.
		return slash < 0 || slash >= normalized.Length - 1 ? normalized : normalized[(slash + 1)..];
	}

	private static string StepMark(PlanItemStatus status) => status switch
	{
		PlanItemStatus.InProgress => "▸",
		PlanItemStatus.Completed => "✓",
		_ => "○",
	};

	private static string StepLabel(PlanItemStatus status) => status switch
	{
		PlanItemStatus.InProgress => "in progress",
		PlanItemStatus.Completed => "done",
		_ => "pending",
	};

	private static string FormatElapsed(TimeSpan elapsed)
	{
		// For example, 3725 s gives "1h 2m" and 75 s gives "1m 15s"; anything under a second shows
		// as "1s".
		if (elapsed.TotalHours >= 1) return $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m";
		if (elapsed.TotalMinutes >= 1) return $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";
		return $"{Math.Max(1, (int)elapsed.TotalSeconds)}s";
	}
}
