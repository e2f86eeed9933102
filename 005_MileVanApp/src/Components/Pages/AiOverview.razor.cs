/*
 * Razor page at /overview that shows AI usage totals, harness experiment history, work that is
 * running now and counts from the self-repair backlog. Initialization runs one refresh, then
 * starts a loop that refreshes every ten seconds until the component is disposed. A single
 * cancellation source is shared by the poll loop, the refresh and the import, and Dispose cancels
 * it so reads in flight stop and no new refresh starts. Refresh and import each use a boolean flag
 * to skip overlapping calls, and known read failures are shown as messages rather than thrown.
 */
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting.Observability;
using SydeTor.Agent.Learning;
using SydeTor.HarnessLearning;

namespace MileVan.App.Components.Pages;

[Route("/overview")]
public partial class AiOverview : ComponentBase, IDisposable
{
    /// <summary>
    /// Every async path takes its token from here, so work started before disposal ends quietly
    /// once Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private AiUsageOverview? _usage;
    private string? _usageError;
    private IReadOnlyList<HarnessExperimentOverview> _experiments = [];
    private string? _reportsError;
    private string? _message;
    private bool _loading;
    private bool _importing;
    /// <summary>
    /// Reporting window in days; ChangePeriodAsync only ever sets 7 or 30.
    /// </summary>
    private int _days = 7;
    private List<Work> _running = [];
    private string _selfRepairStatus = "Reading self-repair status…";
    private int _queued;
    private int _verified;
    private int _attention;
    private int _merged;
    private DateTime _updated;

    [Inject]
    private AppState State { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        var ct = _lifetime.Token;
        await RefreshAsync();
        // PollAsync is not awaited, so initialization completes after the first refresh. The check
        // stops polling from starting if the component was disposed during that refresh.
        if (!ct.IsCancellationRequested) _ = PollAsync(ct);
    }

    private async Task PollAsync(CancellationToken ct)
    {
        // Cancellation and disposal exceptions are swallowed only once the token is cancelled,
        // which happens in Dispose.
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Timer continuations run off the renderer's context, so the refresh and re-render
                // are marshalled back through InvokeAsync.
                await InvokeAsync(async () =>
                {
                    await RefreshAsync();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (ct.IsCancellationRequested) { }
    }

    private async Task ChangePeriodAsync(ChangeEventArgs e)
    {
        // Any value other than "30", including null, gives 7.
        _days = e.Value?.ToString() == "30" ? 30 : 7;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // A poll tick that arrives during a running refresh is skipped, not queued. A period
        // change made then shows at the next tick.
        if (_loading || _lifetime.IsCancellationRequested) return;
        _loading = true;
        var ct = _lifetime.Token;
        // Copying the period keeps it fixed for this read even if the user changes it partway
        // through.
        var days = _days;
        try
        {
            // Usage and experiment read failures set their own messages and do not stop the rest
            // of the refresh. Other exceptions reach the outer catch.
            try
            {
                _usage = await Task.Run(() => MileVanUsageOverview.ReadAsync(State.Paths, days, ct), ct);
                _usageError = null;
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
            {
                _usageError = "Usage history could not be read. Existing records have not been changed.";
            }
            try
            {
                _experiments = await Task.Run(async () =>
                {
                    var direct = await HarnessReportReader.ReadHistoryAsync(State.Paths.HarnessExperimentsDirectory, ct);
                    // Reports from the import directory and from the downloaded-reports folder are
                    // merged into one overview.
                    var downloaded = await HarnessReportReader.ReadHistoryAsync(Path.Combine(State.Paths.RootDirectory, "harness-learning", "reports"), ct);
                    return HarnessExperimentOverview.From(direct.Concat(downloaded));
                }, ct);
                _reportsError = null;
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or ArgumentException)
            {
                _reportsError = "Experiment history could not be read. Existing reports have not been changed.";
            }

            var sessions = await Task.Run(() => State.Sessions.ListAsync(ct: ct), ct);
            // Foreground session runners that are running are combined with running background
            // runners. A background runner takes its title from a matching session, otherwise
            // "Background work". DistinctBy keeps the first entry for each id, so if session "a"
            // has both kinds, the foreground entry is kept.
            _running = sessions.Select(s => (Session: s, Runner: State.TryGetRunner(s.Id)))
                .Where(x => x.Runner?.IsRunning == true)
                .Select(x => new Work(x.Session.Id, x.Session.Title,
                    x.Runner!.Phase ?? x.Runner.JobState,
                    x.Runner.ActiveModel ?? x.Runner.ActiveLane ?? "Model not reported",
                    x.Runner.ReportedTokens))
                .Concat(State.ScheduledRuns.BackgroundRunners
                    .Where(r => r.IsRunning)
                    .Select(r => new Work(r.ConversationId,
                        sessions.FirstOrDefault(s => s.Id == r.ConversationId)?.Title ?? "Background work",
                        r.Phase ?? r.JobState,
                        r.ActiveModel ?? r.ActiveLane ?? "Model not reported",
                        r.ReportedTokens)))
                .DistinctBy(w => w.Id)
                .ToList();

            var backlog = await Task.Run(() => State.SelfImprovementBacklog.ListAsync(ct), ct);
            var enabled = await Task.Run(() => State.SelfImprovementOptions().Enabled, ct);
            // Precedence: no worker, then disabled, then paused, then the worker's own status.
            _selfRepairStatus = State.SelfImprovement is null ? "This build does not run the developer self-repair worker."
                : !enabled ? "Off in Settings."
                : State.Preferences.Current.SelfImprovementPaused ? "Paused." : State.SelfImprovement.Status;
            // Backlog items in other stages are not counted in any of these four totals.
            _queued = backlog.Count(i => i.Stage == SydeTor.Coding.SelfImprovement.SelfImprovementStage.Observed);
            _verified = backlog.Count(i => i.Stage == SydeTor.Coding.SelfImprovement.SelfImprovementStage.Verified);
            _attention = backlog.Count(i => i.Stage == SydeTor.Coding.SelfImprovement.SelfImprovementStage.NeedsAttention);
            _merged = backlog.Count(i => i.Stage == SydeTor.Coding.SelfImprovement.SelfImprovementStage.Merged);
            _updated = DateTime.UtcNow;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            DesktopHost.LogToFile("AI overview: " + ex.GetType().Name);
            _message = "Current activity could not be refreshed.";
        }
        finally
        {
            // Clearing the flag here lets the next tick run after any outcome.
            _loading = false;
        }
    }

    private async Task ImportAsync()
    {
        if (_importing || _lifetime.IsCancellationRequested) return;
        var ct = _lifetime.Token;
        _importing = true;
        try
        {
            var file = await DesktopPlatform.PickFileAsync("Choose a saved harness experiment report", ["json"]);
            // A cancelled picker returns early, and finally still clears the import flag.
            if (file is null) return;
            await Task.Run(async () =>
            {
                var report = await HarnessReportReader.ReadFileAsync(file, ct);
                // Appends to the same directory that RefreshAsync reads as its first report
                // source.
                await new FileHarnessExperimentHistory(State.Paths.HarnessExperimentsDirectory, null).AppendAsync(report, ct);
            }, ct);
            _message = "Experiment evidence imported. No agent configuration was changed.";
            // If a refresh is already running, this call is skipped and the new report appears at
            // the next tick.
            await RefreshAsync();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Text.Json.JsonException or UnauthorizedAccessException or ArgumentException)
        {
            _message = "That report could not be imported. Select a complete harness experiment JSON report; existing evidence was preserved.";
        }
        finally { _importing = false; }
    }

    public void Dispose()
    {
        // Cancel comes before Dispose so pending operations see cancellation instead of using a
        // disposed source.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
    private sealed record Work(string Id, string Title, string Phase, string Model, long? Tokens);
}
