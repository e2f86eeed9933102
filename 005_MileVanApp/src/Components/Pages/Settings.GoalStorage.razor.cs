/*
 * Handles the coding-lane, preference, goal-storage, receipt-trimming and self-improvement parts
 * of the Settings page. Each save or reset checks the form fields, writes them to the settings
 * file inside Task.Run, reloads the workspace through AppState, and reports back through Show or
 * ShowRuntimeSaved, which only set the message fields the page renders. The shared _busy flag
 * covers lane and self-improvement writes and is cleared in finally blocks, while trimming uses
 * its own _compacting flag. Goal storage and the compaction journal are loaded together, and
 * CompactionStatus draws on them. Dispose detaches the component from State.Changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Improvement;
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;
using System.Globalization;
using System.Text.Json;

namespace MileVan.App.Components.Pages;

public partial class Settings : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;

    /// <summary>
    /// Validation runs before _busy is set, so a rejected form never marks the page busy. Row order
    /// becomes priority: the first row in _lanes gets Priority 0, the next 1, and so on. Blank
    /// descriptions and a blank default lane are stored as null, and MaxLanesPerRequest is clamped,
    /// so 0 becomes 1 and 15 becomes 10.
    /// </summary>
    private async Task SaveLanesAsync()
    {
        var problem = ValidateLanes();
        if (problem is not null)
        {
            Show(problem, error: true);
            return;
        }

        _busy = true;
        try
        {
            var options = new CodingLaneOptions
            {
                Lanes = _lanes.Select((r, i) => new CodingLane(r.Name.Trim(), r.Provider.Trim(), r.Model.Trim())
                {
                    Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim(),
                    Priority = i,
                }).ToList(),
                DefaultLane = string.IsNullOrWhiteSpace(_laneDefault) ? null : _laneDefault,
                HandOffOnRefusal = _handOff,
                MaxLanesPerRequest = Math.Clamp(_maxLanes, 1, 10),
            };
            await Task.Run(() => SettingsFile.WriteLanes(options));
            // _userLanes changes only after WriteLanes returns, so a failed write leaves the
            // previous lanes in place.
            _userLanes = options.Lanes.ToArray();

            // Hand-off is a behaviour toggle for the next request, so it
            // applies to the open app as well as to the saved lanes.
            State.Preferences.Update(p => p.HandOffOnRefusal = _handOff);

            // The file is already written at this point, so a false result produces the
            // partial-success failure text rather than a save error.
            var ok = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(ok, "Lanes saved.", "Lanes saved, but the repository failed to reload.");
        }
        catch (Exception ex)
        {
            Show("Could not save lanes: " + ex.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Returns null when the rows are valid, otherwise the first problem found. Missing fields are
    /// checked before duplicates. An empty list passes both checks.
    /// </summary>
    private string? ValidateLanes()
    {
        foreach (var r in _lanes)
            if (string.IsNullOrWhiteSpace(r.Name) || string.IsNullOrWhiteSpace(r.Provider)
                || string.IsNullOrWhiteSpace(r.Model))
                return "Every lane needs a name, a provider, and a model.";
        // Names are trimmed and compared without case, so "Fast" and " fast " collide. The message
        // names the group key, which is the trimmed name of the first row in that group.
        var dup = _lanes.GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        return dup is null ? null : $"Lane names must be unique ({dup.Key} appears twice).";
    }

    /// <summary>
    /// Writes lane options that carry only the current hand-off toggle, so that setting survives
    /// the reset.
    /// </summary>
    private async Task ResetLanesAsync()
    {
        _busy = true;
        try
        {
            // Clear the lanes block, then re-seed from the freshly
            // detected providers.
            await Task.Run(() => SettingsFile.WriteLanes(new CodingLaneOptions { HandOffOnRefusal = _handOff }));
            // LoadLanes runs after the write, so it reads the cleared lanes block rather than the
            // old rows.
            LoadLanes();
            var ok = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(ok, "Lanes reset to the ones detected on this computer.", "Lanes saved, but the repository failed to reload.");
        }
        catch (Exception ex)
        {
            Show("Could not reset lanes: " + ex.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// After applying the change, HandOffOnRefusal is read back from Prefs so the lane form's
    /// toggle matches the stored preference.
    /// </summary>
    private void UpdatePref(Action<AppPreferences> change)
    {
        State.Preferences.Update(change);
        _handOff = Prefs.HandOffOnRefusal;
    }

    /// <summary>Zoom values arrive as strings from the browser; clamp to the slider range.</summary>
    private static double ParseZoom(object? value)
        => double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
            ? Math.Clamp(z, 0.8, 1.4) : 1.0;

    /// <summary>
    /// Uses DesktopHost.LogPath when it is set, otherwise State.Paths.LogPath, and opens that
    /// file's directory. If GetDirectoryName yields null, it falls back to LogsDirectory.
    /// </summary>
    private Task OpenLogFolder()
        => FolderLauncher.OpenAsync(Path.GetDirectoryName(DesktopHost.LogPath ?? State.Paths.LogPath)
                                    ?? State.Paths.LogsDirectory);

    /// <summary>
    /// Checks three sources in turn: this session's LastReport, then the newest journal entry, then
    /// a message based on the CompactGoalReceipts preference. A report with an Error takes
    /// precedence over its counts.
    /// </summary>
    private string CompactionStatus
    {
        get
        {
            var report = GoalReceiptCompaction.LastReport;
            if (report is not null)
            {
                var when = AppNavigation.RelativeTime(report.StartedUtc.UtcDateTime);
                if (report.Error is not null)
                    return $"Last run {when} couldn't finish ({report.Error}). Nothing was lost; it tries again when idle.";

                // With GoalsChanged at zero the text reports counts only, with plural forms, so
                // one goal reads "1 goal" and three read "3 goals".
                if (report.GoalsChanged == 0)
                    return $"Last check {when}: nothing old enough to trim ({report.Goals.Count} goal{(report.Goals.Count == 1 ? "" : "s")}, {report.GoalsHeld} still working).";
                return $"Last run {when}: {Trimmed(report.ReceiptsCompacted, report.BytesCompacted)}, {GoalReceiptCompaction.Size(report.LogBytesReleased)} freed.";
            }

            // No run this session, but the history outlives it. Without this the
            // panel claims "nothing has been trimmed yet" about runs that happened.
            if (_compactionJournal.Count > 0)
            {
                // Freed space is LogBytesBefore minus LogBytesAfter, floored at zero, so 5000
                // before and 6000 after reports 0. An entry with zero receipts leaves out the
                // trimmed count.
                var last = _compactionJournal[^1];
                var when = AppNavigation.RelativeTime(last.AtUtc.UtcDateTime);
                return last.Receipts == 0
                    ? $"Last run {when}: {GoalReceiptCompaction.Size(Math.Max(0, last.LogBytesBefore - last.LogBytesAfter))} freed."
                    : $"Last run {when}: {Trimmed(last.Receipts, last.BytesCompacted)}, {GoalReceiptCompaction.Size(Math.Max(0, last.LogBytesBefore - last.LogBytesAfter))} freed.";
            }

            // Reached only when there is no session report and the journal is empty.
            return Prefs.CompactGoalReceipts
                ? "Runs while " + DesktopHost.ApplicationTitle + " is idle; nothing has been trimmed yet."
                : "Off: every record keeps its full output.";
        }
    }

    /// <summary>
    /// Pluralises the receipt count, so 1 reads "1 output trimmed" and 3 reads "3 outputs trimmed",
    /// followed by the size.
    /// </summary>
    private static string Trimmed(int receipts, long bytes)
        => $"{receipts} output{(receipts == 1 ? "" : "s")} trimmed ({GoalReceiptCompaction.Size(bytes)})";

    /// <summary>The file's own name inside the store; a directory gets a marker.</summary>
    private static string StrayLabel(GoalStoreInventoryReport storage, GoalStoreFile file)
    {
        // The path is made relative to the store directory. The folder marker depends on what is
        // on disk when this is called.
        var relative = Path.GetRelativePath(storage.Directory, file.Path);
        return Directory.Exists(file.Path) ? relative + " (folder)" : relative;
    }

    private Task OpenGoalsFolder()
        => FolderLauncher.OpenAsync(Path.Combine(State.Paths.RootDirectory, "goals"));

    /// <summary>
    /// Reads the inventory and the compaction history in a single Task.Run and assigns both fields
    /// only when both succeed. On the listed exceptions the inventory is cleared and the message
    /// kept, but _compactionJournal keeps its old value. Any other exception propagates to the
    /// caller.
    /// </summary>
    private async Task LoadGoalStorageAsync()
    {
        try
        {
            // State.Goals is captured once, so both background reads use the same instance.
            var goals = State.Goals;
            var (storage, journal) = await Task.Run(async () =>
            {
                var inventory = goals.Inspect();
                var history = await goals.GetCompactionJournalAsync();
                return (inventory, history);
            });
            _goalStorage = storage;
            _compactionJournal = journal;
            _goalStorageError = null;
        }
        // A corrupt journal line is a data-shape failure, and a read lock can outlast a goal.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidDataException or JsonException)
        {
            _goalStorage = null;
            _goalStorageError = ex.Message;
        }
    }

    /// <summary>
    /// The _compacting guard turns repeated clicks into no-ops while a pass is running. If the
    /// workspace does not provide an instance, a new one is built, with default options when none
    /// are registered.
    /// </summary>
    private async Task CompactNowAsync()
    {
        if (_compacting) return;
        _compacting = true;
        try
        {
            // Prefer the workspace's instance. A null report means a pass is
            // already running, which is not an error worth alarming.
            var compaction = State.Workspace?.Services.GetService<GoalReceiptCompaction>()
                             ?? new GoalReceiptCompaction(State.Goals, State.Preferences,
                                 State.Workspace?.Services.GetService<GoalReceiptCompactionOptions>()
                                 ?? new GoalReceiptCompactionOptions());
            var report = await Task.Run(() => compaction.RunOnceAsync(manual: true));
            // A successful run shows no message. Only the already-running case and the error case
            // report anything.
            if (report is null) Show("Trimming is already running.", error: false);
            else if (report.Error is not null) Show("Trimming couldn't finish: " + report.Error, error: true);
            // Storage is reloaded whatever the report held, so the panel reflects the files after
            // the attempt.
            await LoadGoalStorageAsync();
        }
        catch (Exception ex)
        {
            Show("Trimming couldn't finish: " + ex.Message, error: true);
        }
        finally
        {
            _compacting = false;
        }
    }

    private void Show(string text, bool error)
    {
        _message = text;
        _messageIsError = error;
    }

    /// <summary>
    /// When the reload succeeds but a runtime settings reload is still pending, the pending message
    /// replaces the success text.
    /// </summary>
    private void ShowRuntimeSaved(bool ok, string success, string failure)
    {
        if (!ok)
        {
            Show(failure, error: true);
            return;
        }

        Show(State.RuntimeSettingsReloadPending ? State.RuntimeSettingsReloadMessage : success, error: false);
    }

    private void LoadSelfImprovement()
    {
        _selfImprovement = SettingsFile.ReadCodingSection<SelfImprovementOptions>("SelfImprovement");
        // The idle time is rounded to whole minutes with a floor of 1. For example, 30 seconds
        // gives 0.5 minutes, which Math.Round makes 0, which becomes 1, while 90 seconds gives 1.5
        // minutes, which rounds to 2.
        _selfImprovementIdleMinutes = Math.Max(1, (int)Math.Round(_selfImprovement.UserIdleAfter.TotalMinutes));
        _selfImprovementDetected = MileVanSourceRepository.Detect(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Checks run in order: quiet minutes from 1 to 720, attempts from 1 to 10, then the repository
    /// root. A null root skips both folder checks.
    /// </summary>
    private async Task SaveSelfImprovementAsync()
    {
        if (_selfImprovementIdleMinutes is < 1 or > 720)
        {
            Show("Quiet minutes must be between 1 and 720.", error: true);
            return;
        }
        if (_selfImprovement.MaxAttemptsPerItem is < 1 or > 10)
        {
            Show("Attempts per item must be between 1 and 10.", error: true);
            return;
        }

        // Validate the repository root up front.
        var repositoryRoot = _selfImprovement.RepositoryRoot;
        if (repositoryRoot is not null && !Directory.Exists(repositoryRoot))
        {
            Show("The source repository folder does not exist.", error: true);
            return;
        }
        if (repositoryRoot is not null && !MileVanSourceRepository.IsMileVanRepository(repositoryRoot))
        {
            Show("That folder is not a Lanverel Code checkout "
                 + "(MileVan.Hosting and SydeTor/SydeTor.Coding were not found in it).", error: true);
            return;
        }

        _busy = true;
        try
        {
            _selfImprovement.UserIdleAfter = TimeSpan.FromMinutes(_selfImprovementIdleMinutes);
            // An empty lane text box means "not pinned", exactly like an
            // empty DefaultLane.
            _selfImprovement.Lane = string.IsNullOrWhiteSpace(_selfImprovement.Lane)
                ? null
                : _selfImprovement.Lane.Trim();
            // Holds the current options object so the Task.Run lambda writes that same instance.
            var saved = _selfImprovement;
            await Task.Run(() => SettingsFile.WriteCodingSection("SelfImprovement", saved));

            // Takes effect now, not after a restart: wake the loop.
            State.SelfImprovement?.Wake();
            // The workspace reloads after the loop is woken, and its result picks the status
            // message.
            var ok = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(ok, "Self-improvement settings saved.", "Settings saved, but the repository failed to reload.");
        }
        catch (Exception ex)
        {
            Show("Could not save self-improvement settings: " + ex.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Detaches OnChanged from State.Changed, so AppState stops calling this component once it is
    /// disposed.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;
}
