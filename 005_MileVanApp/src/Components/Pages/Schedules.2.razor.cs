/*
 * Lists the stored schedules and gives a form to author new ones, with every store call run
 * through Task.Run so it stays off the UI thread. The page subscribes to the schedule store's
 * Changed event on init and unsubscribes in Dispose; each event funnels into RefreshAsync, which
 * reloads and re-sorts the list. Row actions (pause or resume, run now, delete) call the store
 * and, on a rejected edit or delete, reload the list. Failures from the form or a row action land
 * in _error, which the render shows as one notice above the form and list. BuildRenderTree builds
 * all markup by hand from the fields, so any field change shows on the next render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Coding.Scheduling;

namespace MileVan.App.Components.Pages;

/// <summary>
/// The schedules page. Schedules are prompts the app runs on its own clock
/// while it is open; each run is a new session in its repository. This page
/// creates, pauses, resumes, runs and deletes them, and shows each one's next
/// run and last outcome.
/// </summary>
/// <remarks>
/// Refreshes run off the UI thread and coalesce: a change event arriving
/// mid-read queues exactly one more read rather than stacking reads.
/// </remarks>
[Route("/schedules")]
public class Schedules : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the native folder dialog behind the Browse button; IsSupported decides whether that
    /// button is rendered at all.
    /// </summary>
    [Inject]
    private IFolderPickerService FolderPicker { get; set; } = null!;

    /// <summary>
    /// Shared app state giving access to the schedule store, recent sessions and the repository
    /// that is open now.
    /// </summary>
    [Inject]
    private AppState State { get; set; } = null!;

    /// <summary>
    /// Kept sorted by title, ignoring case, in the current culture; replaced as a whole on each
    /// refresh, never edited in place.
    /// </summary>
    private List<CodingSchedule> _schedules = [];
    /// <summary>
    /// Choices for the form's repository select, filled each time the form opens and extended by
    /// Browse.
    /// </summary>
    private List<string> _repositories = [];
    private string? _error;
    private string _title = "";
    private string _prompt = "";
    private string _repository = "";
    /// <summary>
    /// Id of the one row whose Delete is awaiting confirmation; because it is a single field, at
    /// most one row shows the Delete/Keep pair.
    /// </summary>
    private string? _confirmDeleteId;
    /// <summary>
    /// Must match an option value of the Runs select; the render's switch shows the matching input,
    /// and any value it does not list falls to the cron input.
    /// </summary>
    private string _preset = "weekdays";
    /// <summary>
    /// Default time for the weekday and daily presets, 08:00.
    /// </summary>
    private TimeOnly _time = new(8, 0);
    private int _interval = 60;
    private string _cron = "";
    /// <summary>
    /// Reset to true after each successful create, so the toggle starts checked on every new
    /// schedule.
    /// </summary>
    private bool _allowNative = true;
    private bool _showForm;
    /// <summary>
    /// True only while CreateAsync waits on the store; it disables the Create button so a double
    /// click cannot send two creates.
    /// </summary>
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first read means a change during that read marks the refresh
        // state and triggers one more pass.
        State.Schedules.Changed += OnChanged;
        await RefreshAsync();
    }

    /// <summary>
    /// The store may raise Changed from any thread, so InvokeAsync moves the refresh onto the
    /// renderer's dispatcher; the returned task is discarded because RefreshAsync catches its own
    /// failures.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(RefreshAsync);

    // The minute past the hour for the hourly preset.
    private int _minute;
    private int _refreshState; // 0 = idle, 1 = refreshing, 2 = changed since last read

    /// <summary>
    /// Uses _refreshState as a three-value flag. Trace: idle 0 becomes 1 and a read starts; an
    /// event arriving mid-read finds 1, sets 2 and returns; when the read ends the loop sees 2,
    /// runs a second pass, then finds 1 and sets 0.
    /// </summary>
    private async Task RefreshAsync()
    {
        // Only the caller that moves the state from 0 to 1 does the reading; any other caller sees
        // 1 or 2.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            // Another refresh is running or already pending; mark for one more pass.
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }
        try
        {
            // Each pass re-reads the whole list, so any number of events during one read collapse
            // into a single extra pass.
            do
            {
                // Turning a pending 2 back to 1 before reading means only events that arrive after
                // this point ask for yet another pass.
                Interlocked.Exchange(ref _refreshState, 1);

                // Read and sort off the UI thread.
                _schedules = await Task.Run(async () =>
                    (await State.Schedules.ListAsync()).OrderBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase).ToList());
                // Repaints after every pass, so the first result shows even if a second pass
                // follows.
                StateHasChanged();
            } while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception exception)
        {
            // Logged only; the next store change tries again.
            DesktopHost.LogToFile($"Schedules refresh failed: {exception.Message}");
            // Returning to idle lets the next Changed event start a fresh read; a pending change
            // mark is dropped here.
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    /// <summary>
    /// Opening clears any old error and reloads the repository choices; closing only hides the form
    /// and keeps what was typed.
    /// </summary>
    private async Task ToggleFormAsync()
    {
        _showForm = !_showForm;
        _error = null;
        if (!_showForm) return;
        // Every recent repository that still exists, preselecting the one open now.
        var current = State.RepositoryRoot;
        // Drops recent repositories whose folder is gone; the existence checks run off the UI
        // thread along with the store call.
        _repositories = await Task.Run(async () => (await State.Sessions.RecentRepositoriesAsync()).Where(Directory.Exists).ToList());
        // Compared ignoring case, so an open repository already in the list is not added twice;
        // otherwise it goes to the top.
        if (current is not null && !_repositories.Contains(current, StringComparer.OrdinalIgnoreCase)) _repositories.Insert(0, current);
        // Preselects the open repository, else the first recent one, else an empty value that
        // matches the placeholder option.
        _repository = current ?? _repositories.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Adds the picked folder to the choices and selects it, even when it is not among the recent
    /// repositories.
    /// </summary>
    private async Task BrowseAsync()
    {
        // The dialog starts at the current selection, or has no start folder when nothing is
        // selected.
        var folder = await FolderPicker.PickFolderAsync(new FolderPickerRequest(
            "Repository for this schedule",
            string.IsNullOrEmpty(_repository) ? null : _repository));
        // A cancelled dialog returns null or blank and leaves the selection as it was.
        if (string.IsNullOrWhiteSpace(folder)) return;
        if (!_repositories.Contains(folder, StringComparer.OrdinalIgnoreCase)) _repositories.Insert(0, folder);
        _repository = folder;
    }

    /// <summary>
    /// Validates the recurrence locally first, then creates an enabled schedule; on success the
    /// form closes, on a known failure its message shows and the form keeps its values.
    /// </summary>
    private async Task CreateAsync()
    {
        _error = null;
        // Every recurrence input is passed whatever the preset, with the time as invariant
        // "HH:mm", for example 08:00 giving "08:00".
        var (authored, parseError) = ScheduleRecurrence.Parse(_preset, _time.ToString("HH:mm", CultureInfo.InvariantCulture), _minute, _interval, _cron);
        // A null recurrence means the parse failed; its message shows and nothing is sent to the
        // store.
        if (authored is null) { _error = parseError; return; }
        var draft = new CodingScheduleEdit
        {
            Title = _title,
            Prompt = _prompt,
            RepositoryRoot = _repository,
            Recurrence = authored,
            Enabled = true,
            AllowNativeLanes = _allowNative,
        };
        // Set before the awaited call and cleared in finally, so the Create button is enabled
        // again even when the store throws.
        _busy = true;
        try
        {
            await Task.Run(() => State.Schedules.CreateAsync(draft));
            _showForm = false;
            // Clears only the text fields; preset, time, minute, interval and repository stay,
            // ready for a similar schedule.
            _title = _prompt = _cron = "";
            _allowNative = true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            _error = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Sends an edit with only Enabled set, together with the revision the row was rendered with.
    /// </summary>
    private async Task SetEnabledAsync(CodingSchedule schedule, bool enabled)
    {
        _error = null;
        try
        {
            await Task.Run(() => State.Schedules.UpdateAsync(schedule.Id, schedule.Revision,
                new CodingScheduleEdit { Enabled = enabled }));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // The row may be stale; reload the list.
            _error = exception.Message;
            // Reloads so the row shows what the store now holds after the rejected edit.
            await RefreshAsync();
        }
    }

    /// <summary>
    /// The store answers with a start result; a run that did not start shows its message as the
    /// page error.
    /// </summary>
    private async Task RunNowAsync(CodingSchedule schedule)
    {
        _error = null;
        try
        {
            var start = await Task.Run(() => State.Schedules.RunNowAsync(schedule.Id));
            // Refusals without an exception come back with Started false and a message.
            if (!start.Started) _error = start.Message;
        }
        catch (InvalidOperationException exception)
        {
            _error = exception.Message;
        }
    }

    /// <summary>
    /// Called only from the confirming Delete button, after the first Delete click has set
    /// _confirmDeleteId.
    /// </summary>
    private async Task DeleteAsync(CodingSchedule schedule)
    {
        // Cleared before the call, so the row returns to a single Delete button whether or not the
        // delete succeeds.
        _confirmDeleteId = null;
        _error = null;
        try
        {
            await Task.Run(() => State.Schedules.DeleteAsync(schedule.Id, schedule.Revision));
        }
        catch (InvalidOperationException exception)
        {
            _error = exception.Message;
            // Reloads after a failed delete so the list matches the store again.
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Formats a UTC instant in the schedule's own time zone, using relative words for the next two
    /// days: an instant at 08:00 on the day after today in that zone reads "tomorrow 08:00".
    /// </summary>
    private string Local(CodingSchedule s, DateTime utc)
    {
        var zone = State.Schedules.ZoneOf(s);
        // ConvertTimeFromUtc throws for a Local-kind value, so the kind is forced to Utc before
        // converting.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
        // Today is taken in the schedule's zone too, so today and tomorrow follow that zone's
        // calendar and not the machine's.
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date;
        // Dates further away, or already past, use the current culture's short day and month names
        // with a 24-hour time.
        return local.Date == today ? $"today {local:HH:mm}" : local.Date == today.AddDays(1) ? $"tomorrow {local:HH:mm}" : local.ToString("ddd MMM d, HH:mm");
    }

    // What a row says about its last outcome. A running schedule is always
    // "Running".
    private static string OutcomeLabel(CodingSchedule s, bool running) => running ? "Running" : s.Run.LastOutcome switch
    {
        ScheduleRunOutcome.Succeeded => "Done",
        ScheduleRunOutcome.Failed => "Failed",
        ScheduleRunOutcome.Stopped => "Stopped",
        ScheduleRunOutcome.Interrupted => "Interrupted",
        ScheduleRunOutcome.Skipped => "Running elsewhere",
        _ => "Not run yet",
    };

    // The outcome's chip tone: running reads as work in flight, success as a
    // finished job, a failure or an interruption as a warning. Anything else
    // stays an untoned chip.
    private static string OutcomeChip(CodingSchedule s, bool running) => running ? "sc-chip--accent" : s.Run.LastOutcome switch
    {
        ScheduleRunOutcome.Succeeded => "sc-chip--ok",
        ScheduleRunOutcome.Failed or ScheduleRunOutcome.Interrupted => "sc-chip--warn",
        _ => "",
    };

    // The row's leading status dot.
    private static string DotClass(CodingSchedule s, bool running)
    {
        // Running is checked first, so a paused schedule that is still running shows the running
        // dot.
        if (running) return "sc-agent__dot--running";
        // A paused schedule gets no modifier class, whatever its last outcome.
        if (!s.Enabled) return "";
        return s.Run.LastOutcome == ScheduleRunOutcome.Succeeded ? "sc-agent__dot--idle"
            : s.Run.LastOutcome is ScheduleRunOutcome.Failed or ScheduleRunOutcome.Interrupted ? "sc-agent__dot--failed"
            : "sc-agent__dot--queued";
    }

    /// <summary>
    /// Keeps notes to at most 80 characters: a 100-character note becomes its first 77 characters
    /// plus "...", 80 in all, while the row's tooltip keeps the full text.
    /// </summary>
    private static string Short(string text) => text.Length <= 80 ? text : text[..77] + "...";

    public void Dispose()
    {
        // Removes the handler added in OnInitializedAsync; while subscribed, the store's event
        // holds a reference to this page and keeps calling into it.
        State.Schedules.Changed -= OnChanged;
    }

    /// <summary>
    /// Builds the markup by hand. Each call site has its own constant sequence number, which the
    /// renderer uses to match old and new output when diffing; numbers repeat inside loops by
    /// design and should not be renumbered to depend on data.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Schedules - Lanverel Code")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sc-page");

        // Top bar
        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "sc-topbar");
        builder.AddMarkupContent(8, "<div><h1 class=\"sc-topbar__title\">Schedules</h1>\n<p class=\"sc-topbar__copy\">Prompts Lanverel Code runs on a schedule while the app is open. Each run is a new session in its repository.</p></div>");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sc-topbar__actions");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        // The top button is primary only while the form is hidden, and its text switches between
        // New schedule and Cancel.
        builder.AddAttribute(13, "class", "sc-btn " + (_showForm ? "" : "sc-btn--primary"));
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFormAsync));
        builder.AddContent(15, _showForm ? "Cancel" : "New schedule");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // One notice serves every error the form and row actions set.
        if (_error is not null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(18, "role", "status");
            builder.AddContent(19, _error);
            builder.CloseElement();
        }

        // New schedule form
        if (_showForm)
        {
            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "sc-card sc-schedule-form");
            builder.AddMarkupContent(22, "<div class=\"sc-card__title\">New schedule</div>");

            builder.OpenElement(23, "label");
            builder.AddAttribute(24, "class", "sc-field");
            builder.AddMarkupContent(25, "<span class=\"sc-field__label\">Title</span>");
            builder.OpenElement(26, "input");
            builder.AddAttribute(27, "class", "sc-input");
            builder.AddAttribute(28, "placeholder", "Morning test run");
            builder.AddAttribute(29, "maxlength", "120");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(_title));
            // A binder with SetUpdatesAttributeName writes the input back to its field on change,
            // the same pairing used for every form field below.
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, value => _title = value!, _title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(33, "label");
            builder.AddAttribute(34, "class", "sc-field");
            builder.AddMarkupContent(35, "<span class=\"sc-field__label\">Prompt (each run starts fresh, so say everything it needs)</span>");
            builder.OpenElement(36, "textarea");
            builder.AddAttribute(37, "class", "sc-textarea");
            builder.AddAttribute(38, "rows", "4");
            builder.AddAttribute(39, "placeholder", "Run the test suite and report any failures with the likely cause.");
            builder.AddAttribute(40, "value", BindConverter.FormatValue(_prompt));
            builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, value => _prompt = value!, _prompt));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "sc-field");
            builder.AddMarkupContent(45, "<span class=\"sc-field__label\">Repository</span>");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "sc-row");
            builder.OpenElement(48, "select");
            builder.AddAttribute(49, "class", "sc-select sc-grow");
            // The tooltip shows the full selected path, since the select may be too narrow for it.
            builder.AddAttribute(50, "title", _repository);
            builder.AddAttribute(51, "value", BindConverter.FormatValue(_repository));
            builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => _repository = value!, _repository));
            builder.SetUpdatesAttributeName("value");
            // With no repositories the only option has an empty value, matching the empty
            // _repository set when the form opens with nothing to offer.
            if (_repositories.Count == 0)
            {
                builder.OpenElement(53, "option");
                builder.AddAttribute(54, "value");
                builder.AddContent(55, "Open or browse for a repository");
                builder.CloseElement();
            }
            foreach (var repository in _repositories)
            {
                builder.OpenElement(56, "option");
                builder.AddAttribute(57, "value", repository);
                // Each option shows the folder name followed by its full path, while its value is
                // the full path.
                builder.AddContent(58, AppNavigation.FolderName(repository));
                builder.AddMarkupContent(59, " — ");
                builder.AddContent(60, repository);
                builder.CloseElement();
            }
            builder.CloseElement();
            // Browse is rendered only where the folder picker reports support.
            if (FolderPicker.IsSupported)
            {
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "type", "button");
                builder.AddAttribute(63, "class", "sc-btn");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseAsync));
                builder.AddMarkupContent(65, "Browse…");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "sc-row");
            builder.OpenElement(69, "label");
            builder.AddAttribute(70, "class", "sc-field");
            builder.AddMarkupContent(71, "<span class=\"sc-field__label\">Runs</span>");
            builder.OpenElement(72, "select");
            builder.AddAttribute(73, "class", "sc-select");
            builder.AddAttribute(74, "value", BindConverter.FormatValue(_preset));
            builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => _preset = value!, _preset));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(76, "option");
            builder.AddAttribute(77, "value", "weekdays");
            builder.AddContent(78, "Weekdays at");
            builder.CloseElement();
            builder.OpenElement(80, "option");
            builder.AddAttribute(81, "value", "daily");
            builder.AddContent(82, "Every day at");
            builder.CloseElement();
            builder.OpenElement(84, "option");
            builder.AddAttribute(85, "value", "hourly");
            builder.AddContent(86, "Every hour at minute");
            builder.CloseElement();
            builder.OpenElement(88, "option");
            builder.AddAttribute(89, "value", "every_minutes");
            builder.AddContent(90, "Every N minutes");
            builder.CloseElement();
            builder.OpenElement(92, "option");
            builder.AddAttribute(93, "value", "cron");
            builder.AddContent(94, "Cron expression");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // Which input shows follows _preset; since the switch reads the field at render time,
            // changing the select swaps the input on the next render.
            switch (_preset)
            {
                case "weekdays":
                case "daily":
                    builder.OpenElement(95, "label");
                    builder.AddAttribute(96, "class", "sc-field");
                    builder.AddMarkupContent(97, "<span class=\"sc-field__label\">Time (local)</span>");
                    builder.OpenElement(98, "input");
                    builder.AddAttribute(99, "class", "sc-input");
                    builder.AddAttribute(100, "type", "time");
                    // Bound with "HH:mm:ss" in the invariant culture, the form time inputs
                    // exchange; CreateAsync later reformats the value as "HH:mm".
                    builder.AddAttribute(101, "value", BindConverter.FormatValue(_time, "HH:mm:ss", CultureInfo.InvariantCulture));
                    builder.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, value => _time = value, _time, "HH:mm:ss", CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
                case "hourly":
                    builder.OpenElement(103, "label");
                    builder.AddAttribute(104, "class", "sc-field");
                    builder.AddMarkupContent(105, "<span class=\"sc-field__label\">Minute</span>");
                    builder.OpenElement(106, "input");
                    builder.AddAttribute(107, "class", "sc-input");
                    builder.AddAttribute(108, "type", "number");
                    // min and max are only browser hints; CreateAsync sends _minute as typed.
                    builder.AddAttribute(109, "min", "0");
                    builder.AddAttribute(110, "max", "59");
                    builder.AddAttribute(111, "value", BindConverter.FormatValue(_minute, CultureInfo.InvariantCulture));
                    builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, value => _minute = value, _minute, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
                case "every_minutes":
                    builder.OpenElement(113, "label");
                    builder.AddAttribute(114, "class", "sc-field");
                    builder.AddMarkupContent(115, "<span class=\"sc-field__label\">Minutes</span>");
                    builder.OpenElement(116, "input");
                    builder.AddAttribute(117, "class", "sc-input");
                    builder.AddAttribute(118, "type", "number");
                    // The minimum of 5 is likewise only a browser hint on the input.
                    builder.AddAttribute(119, "min", "5");
                    builder.AddAttribute(120, "value", BindConverter.FormatValue(_interval, CultureInfo.InvariantCulture));
                    builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, value => _interval = value, _interval, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
                // Covers "cron" and any preset value the switch does not list.
                default:
                    builder.OpenElement(122, "label");
                    builder.AddAttribute(123, "class", "sc-field sc-grow");
                    builder.AddMarkupContent(124, "<span class=\"sc-field__label\">Cron (minute hour day month weekday, local time)</span>");
                    builder.OpenElement(125, "input");
                    builder.AddAttribute(126, "class", "sc-input sc-input--mono");
                    builder.AddAttribute(127, "placeholder", "0 8 * * 1-5");
                    builder.AddAttribute(128, "value", BindConverter.FormatValue(_cron));
                    builder.AddAttribute(129, "onchange", EventCallback.Factory.CreateBinder(this, value => _cron = value!, _cron));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
            }
            builder.CloseElement();

            builder.OpenElement(131, "label");
            builder.AddAttribute(132, "class", "sc-toggle");
            builder.OpenElement(133, "input");
            builder.AddAttribute(134, "type", "checkbox");
            // A checkbox binds through its checked attribute, so the binder updates "checked"
            // rather than "value".
            builder.AddAttribute(135, "checked", BindConverter.FormatValue(_allowNative));
            builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, value => _allowNative = value, _allowNative));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(137, "<span class=\"sc-toggle__track\"></span>");
            builder.AddMarkupContent(138, "<span>Let native CLI lanes (Claude Code, Codex) run it unattended</span>");
            builder.CloseElement();
            builder.AddMarkupContent(140, "<p class=\"sc-muted sc-note\">Runs use your default lane and preferences. Native CLI lanes act without approval prompts while nobody is watching; turn this off to have a scheduled run skip them and use the next lane.</p>");

            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "sc-row");
            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "type", "button");
            builder.AddAttribute(145, "class", "sc-btn sc-btn--primary");
            // Disabled while a create is in flight.
            builder.AddAttribute(146, "disabled", _busy);
            builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
            builder.AddContent(148, "Create schedule");
            builder.CloseElement();
            builder.OpenElement(150, "button");
            builder.AddAttribute(151, "type", "button");
            builder.AddAttribute(152, "class", "sc-btn");
            builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFormAsync));
            builder.AddContent(154, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Schedule list
        if (_schedules.Count == 0 && !_showForm)
        {
            // The empty state shows only when the form is hidden; with the form open and no
            // schedules, nothing is rendered here.
            builder.AddMarkupContent(155, "<section class=\"sc-card sc-empty\"><div class=\"sc-empty__title\">No schedules yet</div>\n<p class=\"sc-muted\">Create one here, or ask a session, for example \"every weekday at 8:00 run the tests and report\".</p></section>");
        }
        else if (_schedules.Count > 0)
        {
            builder.OpenElement(156, "section");
            builder.AddAttribute(157, "class", "sc-card");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "sc-list");
            foreach (var s in _schedules)
            {
                // The running state is asked of the store on every render, not kept in the sorted
                // list.
                var running = State.Schedules.IsRunning(s.Id);
                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "class", "sc-list__row sc-agent");

                builder.OpenElement(162, "span");
                builder.AddAttribute(163, "class", "sc-agent__dot " + DotClass(s, running));
                builder.AddAttribute(164, "title", OutcomeLabel(s, running));
                builder.CloseElement();

                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "sc-grow sc-agent__text");
                builder.OpenElement(168, "span");
                builder.AddAttribute(169, "class", "sc-agent__title");
                builder.AddAttribute(170, "title", s.Prompt);
                builder.AddContent(171, s.Title);
                builder.CloseElement();

                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "sc-agent__meta");
                builder.OpenElement(175, "span");
                builder.AddContent(176, s.Recurrence.Describe());
                builder.CloseElement();
                builder.OpenElement(178, "span");
                builder.AddContent(179, AppNavigation.FolderName(s.RepositoryRoot));
                builder.CloseElement();
                builder.OpenElement(181, "span");
                // Paused takes precedence over a stored next run; an enabled schedule without a
                // next run time reads "No next run".
                var next = !s.Enabled ? "Paused"
                    : s.Run.NextRunUtc is { } nextUtc ? "Next " + Local(s, nextUtc)
                    : "No next run";
                builder.AddContent(182, next);
                builder.CloseElement();
                // The outcome chip, last run time and session link appear only once a schedule has
                // run or is running now.
                if (running || s.Run.LastOutcome != ScheduleRunOutcome.None)
                {
                    builder.OpenElement(183, "span");
                    builder.AddAttribute(184, "class", "sc-chip " + OutcomeChip(s, running));
                    builder.AddContent(185, OutcomeLabel(s, running));
                    builder.CloseElement();
                    // The last run time appears only when one is stored, and the session link only
                    // when a session id is stored.
                    if (s.Run.LastRunUtc is { } lastUtc)
                    {
                        builder.OpenElement(186, "span");
                        builder.AddContent(187, Local(s, lastUtc));
                        builder.CloseElement();
                    }
                    if (s.Run.LastSessionId is { } sessionId)
                    {
                        builder.OpenElement(188, "a");
                        builder.AddAttribute(189, "href", AppNavigation.SessionUrl(sessionId));
                        builder.AddContent(190, "Open run");
                        builder.CloseElement();
                    }
                }
                // Notes are shown even when the outcome block is hidden, cut to 80 characters by
                // Short.
                if (!string.IsNullOrEmpty(s.Run.LastNote))
                {
                    builder.OpenElement(191, "span");
                    builder.AddAttribute(192, "title", s.Run.LastNote);
                    builder.AddContent(193, Short(s.Run.LastNote));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(195, "label");
                builder.AddAttribute(196, "class", "sc-toggle");
                builder.AddAttribute(197, "title", s.Enabled ? "Pause this schedule" : "Resume this schedule");
                builder.OpenElement(198, "input");
                builder.AddAttribute(199, "type", "checkbox");
                // The checkbox mirrors the stored state; the row shows the new state only after
                // the list is read again.
                builder.AddAttribute(200, "checked", s.Enabled);
                builder.AddAttribute(201, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => SetEnabledAsync(s, e.Value is bool on && on)));
                builder.AddAttribute(202, "aria-label", "Enabled");
                builder.CloseElement();
                builder.AddMarkupContent(203, "<span class=\"sc-toggle__track\"></span>");
                builder.CloseElement();

                builder.OpenElement(205, "button");
                builder.AddAttribute(206, "type", "button");
                builder.AddAttribute(207, "class", "sc-btn sc-btn--sm");
                // Run now is disabled while the store reports the schedule as running.
                builder.AddAttribute(208, "disabled", running);
                builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunNowAsync(s)));
                builder.AddContent(210, "Run now");
                builder.CloseElement();

                // Only the row whose id matches _confirmDeleteId shows the Delete/Keep pair; Keep
                // just clears the field.
                if (_confirmDeleteId == s.Id)
                {
                    builder.OpenElement(211, "button");
                    builder.AddAttribute(212, "type", "button");
                    builder.AddAttribute(213, "class", "sc-btn sc-btn--danger sc-btn--sm");
                    builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(s)));
                    builder.AddContent(215, "Delete");
                    builder.CloseElement();
                    builder.OpenElement(217, "button");
                    builder.AddAttribute(218, "type", "button");
                    builder.AddAttribute(219, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteId = null; }));
                    builder.AddContent(221, "Keep");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(222, "button");
                    builder.AddAttribute(223, "type", "button");
                    builder.AddAttribute(224, "class", "sc-btn sc-btn--sm");
                    // The first click only marks this row for confirmation; nothing is deleted
                    // until the second Delete.
                    builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteId = s.Id; }));
                    builder.AddContent(226, "Delete");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
