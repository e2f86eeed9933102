using Microsoft.AspNetCore.Components;
using MileVan.Hosting;
using MileVan.Hosting.Improvement;
using MileVan.App.Services;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.App.Components.Pages;

[Route("/self-improvement")]
public partial class SelfImprovement : IDisposable
{
    /// <summary>
    /// Rows currently shown: when closed items are hidden, only Queued, Working, Fixed and
    /// NeedsAttention survive, ordered by Order() and then most recently seen first.
    /// </summary>
    private List<SelfImprovementItem> _items = [];
    /// <summary>
    /// Subset of _items that is Fixed and has a non-blank branch; rebuilt only while the rebuild
    /// service exists, so it stays at its last value otherwise.
    /// </summary>
    private List<SelfImprovementItem> _shippable = [];
    private List<MergeOutcome> _mergeOutcomes = [];
    private string? _error;
    private string? _expandedId;
    private string? _confirmDeleteId;
    private bool _showClosed;
    /// <summary>
    /// Refresh gate driven through Interlocked: 0 idle, 1 a refresh running, 2 running with another
    /// one requested.
    /// </summary>
    private int _refreshState;
    private RebuildPlan? _rebuildPlan;
    private RelaunchStatus? _relaunchStatus;
    private string? _shipError;
    private bool _confirmShip;
    private bool _shipping;

    [Inject] private AppState State { get; set; } = null!;

    // The page may have no loop at all when Lanverel Code runs from an install rather
    // than a source checkout, so every path here has to survive the nulls.
    private bool Paused => State.Preferences.Current.SelfImprovementPaused;

    /// <summary>
    /// Merges every verified fix, then hands off to the relaunch helper and quits. Each guard
    /// returns before _shipping is set, so the button stays enabled and the reason shows in
    /// _shipError.
    /// </summary>
    private async Task ShipAsync()
    {
        var rebuild = State.SelfImprovementRebuild;
        var loop = State.SelfImprovement;
        if (rebuild is null || loop is null)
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

        // The plan is taken again here instead of reusing _rebuildPlan, because the one read at
        // refresh time may be stale by the time the user confirms.
        var plan = rebuild.Plan(OperatingSystem.IsWindows());
        if (!plan.Possible)
        {
            _shipError = plan.Message;
            return;
        }

        _shipping = true;
        try
        {
            var outcomes = await Task.Run(() =>
                rebuild.MergeVerifiedAsync(plan.RepositoryRoot));
            _mergeOutcomes = [.. outcomes];
            var merged = _mergeOutcomes.Where(o => o.Merged).Select(o => o.Item.Title).ToList();

            // With nothing merged the running build already matches the checkout, so no relaunch
            // script is written and the app stays open.
            if (merged.Count == 0)
            {
                _shipError = "Nothing was merged, so Lanverel Code was not rebuilt. " +
                    "See the notes on each fix.";
                _confirmShip = false;
                await RefreshAsync();
                return;
            }

            // The process id goes to the helper script together with the merged titles.
            var script = rebuild.WriteRelaunchScript(
                plan, Environment.ProcessId, merged);
            rebuild.StartRelaunch(script);

            DesktopHost.LogToFile(
                $"Self-improvement: merged {merged.Count} fix(es); relaunch helper started ({script}). Closing for the rebuild.");

            // Give the helper a moment to start before this process goes.
            await Task.Delay(300);
            // On success the app quits without refreshing; _mergeOutcomes is shown only if
            // something throws or nothing merged.
            DesktopPlatform.Quit();
        }
        catch (Exception e)
        {
            _shipError = e.Message;
            _confirmShip = false;
            await RefreshAsync();
        }
        finally
        {
            _shipping = false;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        var loop = State.SelfImprovement;
        var reporter = State.SelfImprovementReporter;

        // No loop or no reporter means self-improvement is off for this build, and the
        // page says so.
        if (loop is null || reporter is null)
        {
            return;
        }

        // These handlers are removed in Dispose, so the loop and reporter do not keep this page
        // alive after it leaves.
        loop.Changed += OnChanged;
        reporter.Reported += OnReported;
        await RefreshAsync();
    }

    // Both events can fire off the thread the loop runs on; Blazor needs the refresh
    // back on its own.
    private void OnChanged() => _ = InvokeAsync(RefreshAsync);

    private void OnReported(SelfImprovementItem item, bool created) =>
        _ = InvokeAsync(RefreshAsync);

    /// <summary>
    /// Reloads the backlog and, when a rebuild service exists, the shippable list, plan and last
    /// relaunch status.
    /// </summary>
    private async Task RefreshAsync()
    {
        var backlog = State.SelfImprovementBacklog;
        if (backlog is null)
        {
            return;
        }

        // Only one refresh runs at a time. Callers drop this task unobserved, so nothing
        // may escape it; the catch below keeps a failure from going unobserved.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            // A refresh is already running; remember to run one more when it ends, so a
            // change that lands mid-refresh is not lost.
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }

        try
        {
            do
            {
                // Resets a pending 2 back to 1 before loading, so a request arriving during this
                // pass sets 2 again and causes one more pass; several requests in one pass
                // collapse into a single rerun.
                Interlocked.Exchange(ref _refreshState, 1);
                // Captured on the dispatcher thread so the filter inside Task.Run sees one
                // consistent value.
                var showClosed = _showClosed;
                var items = await Task.Run(async () =>
                {
                    var all = await backlog.ListAsync();
                    Func<SelfImprovementItem, bool> keep = showClosed
                        ? _ => true
                        : i => i.Stage is SelfImprovementStage.Queued
                            or SelfImprovementStage.Working or SelfImprovementStage.Fixed
                            or SelfImprovementStage.NeedsAttention;
                    return all.Where(keep)
                        .OrderBy(i => Order(i.Stage))
                        .ThenByDescending(i => i.LastSeenUtc)
                        .ToList();
                });

                _items = items;

                // Offer the manual rebuild only when there is something to merge: a verified
                // fix with a branch behind it. The status of the last attempt is read here too
                // so the page keeps showing it after the relaunch.
                var rebuild = State.SelfImprovementRebuild;
                if (rebuild is not null)
                {
                    _shippable = _items
                        .Where(i => i.Stage == SelfImprovementStage.Fixed
                            && !string.IsNullOrWhiteSpace(i.Branch))
                        .ToList();
                    // Planning runs only when there is something to ship; with no shippable items
                    // the plan is cleared to null, which also keeps the ship button disabled.
                    _rebuildPlan = _shippable.Count > 0
                        ? await Task.Run(() => rebuild.Plan(OperatingSystem.IsWindows()))
                        : null;

                    var status = await Task.Run(rebuild.ReadStatus);
                    _relaunchStatus = status;
                }

                StateHasChanged();
            }
            while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception e)
        {
            // A failed refresh is logged, and the next change refreshes again.
            DesktopHost.LogToFile($"Self-improvement refresh failed: {e.Message}");
            // Without this reset the gate would stay at 1 or 2 and every later refresh would
            // return early.
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    /// <summary>
    /// Sort rank for the list: active work first, then items waiting on a person, then finished
    /// ones; any other stage goes last as 5.
    /// </summary>
    private static int Order(SelfImprovementStage stage) => stage switch
    {
        SelfImprovementStage.Working => 0,
        SelfImprovementStage.Queued => 1,
        SelfImprovementStage.NeedsAttention => 2,
        SelfImprovementStage.Fixed => 3,
        SelfImprovementStage.Merged => 4,
        _ => 5,
    };

    private void SetPaused(bool paused)
    {
        State.Preferences.Update(preferences => preferences.SelfImprovementPaused = paused);

        // Resuming should not wait out the loop's idle sleep.
        State.SelfImprovement?.Wake();
    }

    private void CheckNow()
    {
        State.SelfImprovement?.Wake();
        // The refresh task is dropped unobserved, which RefreshAsync allows because it catches
        // every exception.
        _ = RefreshAsync();
    }

    private async Task RunNowAsync(SelfImprovementItem item)
    {
        var loop = State.SelfImprovement;
        if (loop is null)
        {
            return;
        }

        _error = null;
        try
        {
            // Run-now can be refused without throwing; the refusal message goes to _error the same
            // way an exception's message does.
            var started = await Task.Run(() => loop.RunNowAsync(item.Id));
            if (!started.Started)
            {
                _error = started.Message;
            }
        }
        catch (Exception e)
        {
            _error = e.Message;
        }

        await RefreshAsync();
    }

    /// <summary>
    /// Moves an item to a new stage with a note and clears its owner, checked against the revision
    /// this page last read.
    /// </summary>
    private async Task SetStageAsync(
        SelfImprovementItem item, SelfImprovementStage stage, string? note)
    {
        var backlog = State.SelfImprovementBacklog;
        if (backlog is null)
        {
            return;
        }

        _error = null;
        try
        {
            // The change is applied to the stored item rather than the copy held here, and
            // is skipped if the worker has meanwhile started on it.
            await Task.Run(() => backlog.UpdateAsync(
                item.Id,
                fresh => fresh.Stage is SelfImprovementStage.Working
                    ? null
                    : fresh with { Stage = stage, Note = note, Owner = null },
                expectedRevision: item.Revision));

            // A requeued item should not wait out the worker's idle sleep.
            State.SelfImprovement?.Wake();
        }
        catch (SelfImprovementConflictException e)
        {
            _error = e.Message;
        }
        catch (Exception e)
        {
            _error = e.Message;
        }

        // Refresh runs after both success and failure so the row shows the stored state, including
        // when the update was skipped because the item is Working.
        await RefreshAsync();
    }

    private async Task DeleteAsync(SelfImprovementItem item)
    {
        var backlog = State.SelfImprovementBacklog;
        if (backlog is null)
        {
            return;
        }

        _error = null;
        _confirmDeleteId = null;
        try
        {
            await Task.Run(() => backlog.DeleteAsync(item.Id));
        }
        catch (Exception e)
        {
            _error = e.Message;
        }

        await RefreshAsync();
    }

    /// <summary>
    /// CSS class for the row's status dot; Fixed, Merged and any other stage fall back to idle.
    /// </summary>
    private static string DotClass(SelfImprovementItem i) => i.Stage switch
    {
        SelfImprovementStage.Working => "sc-agent__dot--running",
        SelfImprovementStage.Queued => "sc-agent__dot--queued",
        SelfImprovementStage.NeedsAttention => "sc-agent__dot--failed",
        SelfImprovementStage.Dismissed => "sc-agent__dot--interrupted",
        _ => "sc-agent__dot--idle",
    };

    private static string KindChip(SelfImprovementItem i) =>
        i.Kind == SelfImprovementKind.Defect ? "sc-chip--warn" : "sc-chip--accent";

    private static string StageChip(SelfImprovementItem i) => i.Stage switch
    {
        SelfImprovementStage.Fixed or SelfImprovementStage.Merged => "sc-chip--ok",
        SelfImprovementStage.NeedsAttention => "sc-chip--warn",
        SelfImprovementStage.Dismissed => "sc-chip--off",
        _ => ""
    };

    /// <summary>
    /// Any stage not listed here, including ones added later, reads as "dismissed".
    /// </summary>
    private static string StageLabel(SelfImprovementItem i) => i.Stage switch
    {
        SelfImprovementStage.Queued => "queued",
        SelfImprovementStage.Working => "working",
        SelfImprovementStage.Fixed => "fix ready on branch",
        SelfImprovementStage.Merged => "merged",
        SelfImprovementStage.NeedsAttention => "needs you",
        _ => "dismissed",
    };

    public void Dispose()
    {
        if (State.SelfImprovement is not null)
        {
            State.SelfImprovement.Changed -= OnChanged;
        }

        if (State.SelfImprovementReporter is not null)
        {
            State.SelfImprovementReporter.Reported -= OnReported;
        }
    }
}
