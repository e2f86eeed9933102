/*
 * Blazor page code-behind that lists coding schedules and lets the user create, enable or disable,
 * run now and delete them through State.Schedules. It subscribes to the service's Changed event on
 * init and unsubscribes in Dispose, and each event reloads the sorted list through RefreshAsync.
 * Service calls run on the thread pool via Task.Run, and expected exception messages land in
 * _error for display. Toggle and delete failures also trigger a reload so the list matches the
 * stored state. Static helpers turn a schedule's last outcome and running flag into labels and CSS
 * classes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Coding.Scheduling;

namespace MileVan.App.Components.Pages;

public partial class Schedules : ComponentBase, IDisposable
{
    private List<CodingSchedule> _schedules = new();
    private List<string> _repositories = new();
    private string? _error;
    private string? _confirmDeleteId;
    private bool _showForm;
    private bool _busy;
    /// <summary>
    /// Shared by overlapping RefreshAsync calls and only touched through Interlocked, so concurrent
    /// refresh requests coalesce instead of running side by side.
    /// </summary>
    private int _refreshState;

    // New-schedule form state.
    private string _title = "";
    private string _prompt = "";
    private string _repository = "";
    private string _preset = "weekdays";
    private TimeOnly _time = new(8, 0);
    private int _minute;
    private int _interval = 60;
    private string _cron = "";
    private bool _allowNative = true;

    [Inject] private IFolderPickerService FolderPicker { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        State.Schedules.Changed += OnChanged;
        await RefreshAsync();
    }

    /// <summary>
    /// Changed may fire off the renderer's thread, so InvokeAsync marshals the refresh onto the
    /// component's dispatcher; the task is not awaited.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(RefreshAsync);

    private async Task RefreshAsync()
    {
        // 0 = idle, 1 = refreshing, 2 = refreshing with another refresh requested.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }
        try
        {
            do
            {
                // Reset to 1 before fetching so that a request arriving during this pass is still
                // seen by the loop condition.
                Interlocked.Exchange(ref _refreshState, 1);
                _schedules = await Task.Run(async () => (await State.Schedules.ListAsync()).OrderBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase).ToList());
                StateHasChanged();
            }
            while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception ex)
        {
            DesktopHost.LogToFile("Schedules refresh failed: " + ex.Message);
            // Resetting to 0 keeps later refreshes from being blocked forever; any request pending
            // at failure time is dropped.
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    private async Task ToggleFormAsync()
    {
        _showForm = !_showForm;
        _error = null;
        if (!_showForm) { return; }
        string? current = State.RepositoryRoot;
        // Recent repositories whose folder no longer exists are left out of the picker.
        _repositories = await Task.Run(async () => (await State.Sessions.RecentRepositoriesAsync()).Where(Directory.Exists).ToList());
        if (current is not null && !_repositories.Contains(current, StringComparer.OrdinalIgnoreCase))
        {
            _repositories.Insert(0, current);
        }
        // The app's current repository wins, then the first recent one, else empty.
        _repository = current ?? _repositories.FirstOrDefault() ?? "";
    }

    private async Task BrowseAsync()
    {
        string? picked = await FolderPicker.PickFolderAsync(new FolderPickerRequest(
            "Repository for this schedule",
            string.IsNullOrEmpty(_repository) ? null : _repository));
        // A null or blank result means the picker was cancelled, so the selection stays as it was.
        if (string.IsNullOrWhiteSpace(picked)) { return; }
        if (!_repositories.Contains(picked, StringComparer.OrdinalIgnoreCase)) { _repositories.Insert(0, picked); }
        _repository = picked;
    }

    private async Task CreateAsync()
    {
        _error = null;
        (ScheduleRecurrence? recurrence, string? problem) = ScheduleRecurrence.Parse(_preset, _time.ToString("HH:mm"), _minute, _interval, _cron);
        if (recurrence is null)
        {
            _error = problem;
            return;
        }
        CodingScheduleEdit draft = new()
        {
            Title = _title,
            Prompt = _prompt,
            RepositoryRoot = _repository,
            Recurrence = recurrence,
            Enabled = true,
            AllowNativeLanes = _allowNative,
        };
        _busy = true;
        try
        {
            await Task.Run(() => State.Schedules.CreateAsync(draft));
            _showForm = false;
            // Only title, prompt, cron and the native flag are cleared; repository, preset, time,
            // minute and interval carry over to the next entry.
            _title = _prompt = _cron = "";
            _allowNative = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SetEnabledAsync(CodingSchedule schedule, bool enabled)
    {
        _error = null;
        try
        {
            // The edit sets only Enabled and sends the revision from the last loaded list; on a
            // rejected call the catch reloads so the switch shows the stored value.
            await Task.Run(() => State.Schedules.UpdateAsync(schedule.Id, schedule.Revision, new CodingScheduleEdit { Enabled = enabled }));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _error = ex.Message;
            await RefreshAsync();
        }
    }

    private async Task RunNowAsync(CodingSchedule schedule)
    {
        _error = null;
        try
        {
            ScheduledRunStart start = await Task.Run(() => State.Schedules.RunNowAsync(schedule.Id));
            // A run that does not start is reported through the result rather than an exception.
            if (!start.Started) { _error = start.Message; }
        }
        catch (InvalidOperationException ex)
        {
            _error = ex.Message;
        }
    }

    private async Task DeleteAsync(CodingSchedule schedule)
    {
        // The delete confirmation is closed before the call, whether or not it succeeds.
        _confirmDeleteId = null;
        _error = null;
        try
        {
            await Task.Run(() => State.Schedules.DeleteAsync(schedule.Id, schedule.Revision));
        }
        catch (InvalidOperationException ex)
        {
            _error = ex.Message;
            await RefreshAsync();
        }
    }

    private string Local(CodingSchedule s, DateTime utc)
    {
        // SpecifyKind marks the value as UTC because ConvertTimeFromUtc throws for Local-kind
        // input. "Today" is also taken in the schedule's own zone, so the labels follow that zone
        // rather than the machine's.
        DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), State.Schedules.ZoneOf(s));
        DateTime today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, State.Schedules.ZoneOf(s)).Date;
        if (localTime.Date == today) { return $"today {localTime:HH:mm}"; }
        if (localTime.Date == today.AddDays(1)) { return $"tomorrow {localTime:HH:mm}"; }
        return localTime.ToString("ddd MMM d, HH:mm");
    }

    /// <summary>
    /// A live run overrides whatever the last recorded outcome was.
    /// </summary>
    private static string OutcomeLabel(CodingSchedule s, bool running) => running
        ? "Running"
        : s.Run.LastOutcome switch
        {
            ScheduleRunOutcome.Succeeded => "Done",
            ScheduleRunOutcome.Failed => "Failed",
            ScheduleRunOutcome.Stopped => "Stopped",
            ScheduleRunOutcome.Interrupted => "Interrupted",
            ScheduleRunOutcome.AlreadyRunning => "Running elsewhere",
            _ => "Not run yet",
        };

    private static string OutcomeChip(CodingSchedule s, bool running) => running
        ? "sc-chip--accent"
        : s.Run.LastOutcome switch
        {
            ScheduleRunOutcome.Succeeded => "sc-chip--ok",
            ScheduleRunOutcome.Failed or ScheduleRunOutcome.Interrupted => "sc-chip--warn",
            _ => "",
        };

    /// <summary>
    /// Disabled schedules get no dot class unless they are running.
    /// </summary>
    private static string DotClass(CodingSchedule s, bool running) => running
        ? "sc-agent__dot--running"
        : s.Enabled switch
        {
            false => "",
            _ => s.Run.LastOutcome switch
            {
                ScheduleRunOutcome.Succeeded => "sc-agent__dot--idle",
                ScheduleRunOutcome.Failed or ScheduleRunOutcome.Interrupted => "sc-agent__dot--failed",
                _ => "sc-agent__dot--queued",
            },
        };

    /// <summary>
    /// Keeps the result at most 80 characters: an 81-character text becomes 77 characters plus
    /// "...", while 80 characters pass unchanged.
    /// </summary>
    private static string Short(string text) => text.Length > 80 ? text[..77] + "..." : text;

    /// <summary>
    /// Detaches from the service event so a disposed page is no longer called back.
    /// </summary>
    public void Dispose() => State.Schedules.Changed -= OnChanged;
}
