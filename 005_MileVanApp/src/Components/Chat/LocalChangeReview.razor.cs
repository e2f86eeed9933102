/*
 * Shows one changed file's review as staged and unstaged diff sections, with the review actions
 * each diff offers, an Undo confirmation, and per-side structured reviewer findings with a viewed
 * flag. When parameters change, OnParametersSetAsync decides between a reset and a plain refresh,
 * then LoadAsync reads the change review and ReadFindingsAsync reads findings for each side. Every
 * asynchronous path captures _generation and the _sourceLifetime token before awaiting. It drops
 * its result once either has moved on, so a slow earlier read or action cannot overwrite newer
 * state. Button handlers hold the review or view instance from the render that created them and
 * re-check it before acting.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MileVan.Hosting;
using SydeTor.Chat.Components;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Chat;

/// <summary>A fetched diff keyed to the exact checkout revision.</summary>
public partial class LocalChangeReview : ComponentBase, IDisposable
{
    /// <summary>
    /// Staged is listed before Unstaged, so findings are read, and saved-findings panels are
    /// emitted, in that order.
    /// </summary>
    private static readonly GitReviewSide[] ReviewSides =
        [GitReviewSide.Staged, GitReviewSide.Unstaged];
    /// <summary>
    /// Side of the reviewer run in flight. While it is set, StartFindingsAsync refuses every new
    /// run for both sides.
    /// </summary>
    private GitReviewSide? _runningReview;
    /// <summary>
    /// Per-slot model catalogs for the primary and second reviewer. A pending placeholder sits here
    /// while loading, and its reference later decides whether the loaded result may replace it.
    /// </summary>
    private ReviewReviewerCatalog? _primaryCatalog;
    private ReviewReviewerCatalog? _secondCatalog;
    /// <summary>
    /// The diff currently shown. Its Revision is the value that findings views and review commands
    /// must match before they are used.
    /// </summary>
    private GitChangeReview? _review;
    /// <summary>
    /// Undo command waiting for the user to confirm. Handlers compare it by reference, so a
    /// confirmation from an older render cannot apply.
    /// </summary>
    private GitReviewCommand? _confirmation;
    private ElementReference _confirmationNotice;
    private string? _error;
    private string? _message;
    /// <summary>
    /// Incremented by every LoadAsync and by Dispose. Continuations compare their captured copy
    /// with it and discard their results when a newer load or disposal has happened.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Parameter tuple of the last load. An equal tuple skips reloading entirely. A tuple differing
    /// only in RefreshToken reloads without resetting findings.
    /// </summary>
    private (ConversationRunner Runner, MileVan.Hosting.WorkspaceHost? Workspace, string Path, string? OriginalPath, int RefreshToken)? _loaded;
    private bool _loading;
    private bool _applying;
    private bool _focusConfirmation;
    /// <summary>
    /// Token for all work tied to the current runner, workspace and file. It is replaced when that
    /// source changes and cancelled on Dispose.
    /// </summary>
    private CancellationTokenSource _sourceLifetime = new();
    /// <summary>
    /// Latest findings view per side. Instance identity matters: MatchesView rejects clicks whose
    /// view is no longer the stored one.
    /// </summary>
    private readonly Dictionary<GitReviewSide, StructuredReviewView> _findings = new();
    /// <summary>
    /// Display projections built on the thread pool from each view's latest run. The value is null
    /// when the view has no run.
    /// </summary>
    private readonly Dictionary<GitReviewSide, ReviewFindingsRunView?> _findingProjections = new();
    /// <summary>
    /// Per-side failure text from starting a review or saving viewed state.
    /// </summary>
    private readonly Dictionary<GitReviewSide, string> _findingsNotices = new();
    /// <summary>
    /// Sides whose last findings read threw. While a side is listed, FindingsNotice shows a fixed
    /// refresh message instead of any stored notice.
    /// </summary>
    private readonly HashSet<GitReviewSide> _failedFindingsReads = new();
    /// <summary>
    /// Sides with a viewed save in flight. HashSet.Add returning false rejects a duplicate save for
    /// the same side.
    /// </summary>
    private readonly HashSet<GitReviewSide> _viewedWrites = new();
    /// <summary>
    /// Captured Undo buttons keyed by side and hunk id, where a null hunk is the file-level button.
    /// KeepChangesAsync uses them to return focus.
    /// </summary>
    private readonly Dictionary<(GitReviewSide Side, string? Hunk), ElementReference> _undoTriggers = new();

    /// <summary>The installed-reviewer route chosen by the user.</summary>
    [Parameter]
    public ReviewReviewerChoices ReviewerChoices
    {
        get;
        set;
    } = new ReviewReviewerChoices(null, null, false);

    /// <summary>
    /// The validated read-only workspace whose lane identities define
    /// review-only reviewer routes.
    /// </summary>
    [Parameter]
    public MileVan.Hosting.WorkspaceHost? ReviewerWorkspace { get; set; }

    /// <summary>Current ordinary working-route attempt state.</summary>
    [Parameter]
    public CodingRouteStatusSnapshot? WorkingRoutes { get; set; }

    /// <summary>Notifies the coding page after reviewer settings change.</summary>
    [Parameter]
    public EventCallback<ReviewReviewerChoices> ReviewerChoicesChanged
    {
        get;
        set;
    }

    /// <summary>Refreshes owning-page review-start state after a bridge run.</summary>
    [Parameter]
    public EventCallback OnReviewCompleted { get; set; }

    /// <summary>Disabled state owned by the coding page's gate catalog.</summary>
    [Parameter]
    public string? ReviewStartBlockedReason { get; set; }

    /// <summary>The conversation whose checkout is reviewed.</summary>
    [Parameter]
    [EditorRequired]
    public ConversationRunner Runner { get; set; } = default!;

    /// <summary>The changed file shown in this review.</summary>
    [Parameter]
    [EditorRequired]
    public ChangedFile File { get; set; } = default!;

    /// <summary>Changes whenever the owning page asks for a fresh read.</summary>
    [Parameter]
    public int RefreshToken { get; set; }

    /// <summary>Notifies the owning page after a review action was applied.</summary>
    [Parameter]
    public EventCallback OnApplied { get; set; }

    /// <summary>Cancels pending work and clears state from the prior checkout.</summary>
    private void ResetReviewSource()
    {
        // Do not await: the previous conversation runner can be draining a
        // command that itself waits for its source-change observer.
        _sourceLifetime.Cancel();
        // Work still holding the old token sees cancellation and skips the resets in its finally
        // blocks. That is why _applying, _runningReview and _viewedWrites are cleared here
        // instead.
        _sourceLifetime.Dispose();
        _sourceLifetime = new CancellationTokenSource();
        _review = null;
        _message = null;
        _applying = false;
        _runningReview = null;
        _findings.Clear();
        _findingProjections.Clear();
        _findingsNotices.Clear();
        _failedFindingsReads.Clear();
        _viewedWrites.Clear();
        // A catalog load still running for the old source then fails its placeholder reference
        // check and is dropped.
        _primaryCatalog = _secondCatalog = null;
    }

    /// <summary>Reads complete validated viewed state and unrelated findings.</summary>
    private async Task ReadFindingsAsync(
        ConversationRunner runner,
        ChangedFile file,
        int generation,
        CancellationToken ct)
    {
        // Without a reviewer workspace no findings are read, so no findings panels or notices come
        // from this path.
        if (ReviewerWorkspace is null)
        {
            return;
        }

        // Taken from the review LoadAsync just stored. It is null if that read failed, and each
        // view is then read without a revision to match.
        var revision = _review?.Revision;
        foreach (var side in ReviewSides)
        {
            try
            {
                var view = await runner.ReadStructuredReviewAsync(
                    file.Path, file.OriginalPath, side, revision, ct);
                // ProjectRun is static and only reads the run, so it can run off the renderer
                // thread.
                var projection = await Task.Run(
                    () => ProjectRun(view.LatestRun), ct);
                // Checked after both awaits, so a newer LoadAsync wins even if this read finished
                // last.
                if (generation != _generation)
                {
                    return;
                }

                // View and projection are replaced together, and clearing the failure flag lets
                // normal notices show again.
                _findings[side] = view;
                _findingProjections[side] = projection;
                _failedFindingsReads.Remove(side);
            }
            catch (OperationCanceledException)
                when (ct.IsCancellationRequested)
            {
                // Only our own cancellation ends the loop quietly. A cancellation from any other
                // token falls to the catch-all below.
                return;
            }
            catch
            {
                // A newer load owns the state, so this failure is not recorded.
                if (generation != _generation)
                {
                    return;
                }

                // An unrelated validation defect must not abort the diff.
                // Keep the prior view but clear its revision and viewed state.
                if (_findings.TryGetValue(side, out var previous))
                {
                    // With Revision null, ReviewHold asks for a refresh and ProjectFindings marks
                    // the view as not current. Building freshness maps to Unknown. A side with no
                    // previous view only gets the failure flag.
                    _findings[side] = previous with
                    {
                        Revision = null,
                        Freshness = StructuredReviewFreshness.Building,
                        Viewed = false,
                    };
                }
                // Raising the flag makes FindingsNotice return the fixed unavailable message for
                // this side.
                _failedFindingsReads.Add(side);
            }
        }
    }

    /// <summary>
    /// Returns the sides that have saved findings or a notice but no rendered diff section, so
    /// BuildRenderTree can still show their panels at the end. Example: the staged diff is visible
    /// and the unstaged diff is hidden, but unstaged has a saved run; only Unstaged is yielded.
    /// </summary>
    private IEnumerable<GitReviewSide> SavedFindingSidesWithoutDiff()
    {
        if (ReviewerWorkspace is null)
        {
            yield break;
        }

        // Mirrors BuildRenderTree, which renders diff sections only when the review has no
        // whole-review limitation. With a limitation or no review, every side with findings or a
        // notice qualifies.
        var visible = _review is { Limitation: null }
            ? VisibleDiffs(_review).Select(diff => diff.Side).ToArray()
            : [];
        foreach (var side in ReviewSides)
        {
            if (visible.Contains(side))
            {
                continue;
            }

            var hasSavedFindings =
                _findings.GetValueOrDefault(side)?.LatestRun is not null;
            var notice = FindingsNotice(side);
            if (hasSavedFindings || notice is not null)
            {
                yield return side;
            }
        }
    }

    /// <summary>Returns the user-visible unavailability for one findings area.</summary>
    private string? FindingsNotice(GitReviewSide side)
        => !_failedFindingsReads.Contains(side)
            ? _findingsNotices.GetValueOrDefault(side)
            : "Saved review status is unavailable. Refresh Changes to try again.";

    /// <summary>Explains why a review cannot start yet, if a revision cannot.</summary>
    private string? ReviewHold(GitReviewSide side, StructuredReviewView? shown)
    {
        // The first matching reason wins, in order: loading, the page's block, a revision
        // mismatch, a whole-review limitation, truncation, then no hunks. Null means a review may
        // start for this side.
        if (_loading)
        {
            return "Reading the current revision…";
        }
        if (ReviewStartBlockedReason is not null)
        {
            return ReviewStartBlockedReason;
        }
        // The shown findings view must carry the same revision as the displayed diff. A view
        // cleared after a failed read has a null revision and lands here.
        if (_review is null || shown?.Revision is null
            || _review.Revision != shown.Revision)
        {
            return "Refresh Changes to verify the file revision.";
        }

        // The side's diff is chosen here but consulted only after the whole-review limitation
        // check.
        var diff = side is GitReviewSide.Staged ? _review.Staged : _review.Unstaged;
        if (_review.Limitation is { } limitation)
        {
            return limitation;
        }
        if (diff.Truncated)
        {
            return "The diff exceeds the review size limit.";
        }
        // Example: zero hunks with no diff limitation gives the generic message, zero hunks with a
        // limitation gives that text, and one or more hunks gives null.
        return diff.Hunks.Count is 0
            ? diff.Limitation ?? "This revision has no supported text diff."
            : null;
    }

    /// <summary>
    /// Starts a reviewer run for one side. The arguments come from the render that drew the button,
    /// so the guard rejects the click if a load has happened since, if the stored view is another
    /// instance, if a hold applies, if the choices were changed since, if no primary reviewer is
    /// set, or if any run is active.
    /// </summary>
    private async Task StartFindingsAsync(
        GitReviewSide side,
        StructuredReviewView? shown,
        int generation,
        ReviewReviewerChoices choices)
    {
        // A reviewer invocation is the meter-visible operation. Accidental duplicate
        // clicks cannot start a second or concurrent request; cancellation by
        // navigation is distinct from normal provider/parser failure.
        if (_runningReview is not null
            || generation != _generation
            || !MatchesView(side, shown)
            || ReviewHold(side, shown) is not null
            || shown?.Revision is not { } expected
            || choices != ReviewerChoices
            || choices.Primary is null)
        {
            return;
        }
        // Token and runner are captured before awaiting, so a source change mid-run cannot
        // redirect the follow-up to a different conversation.
        var ct = _sourceLifetime.Token;
        var runner = Runner;
        // Set before the first await, so a second click during the run hits the first guard.
        _runningReview = side;
        _findingsNotices.Remove(side);
        try
        {
            // The second pick is sent only when UseSecond is on and a second reviewer is chosen;
            // otherwise null. The expected revision and the view's RunVersion go with it.
            await runner.RunStructuredReviewAsync(
                expected, side, shown.RunVersion,
                ToPick(choices.Primary),
                choices.UseSecond
                    ? choices.Second is null ? null : ToPick(choices.Second)
                    : null,
                ct);
        }
        catch (OperationCanceledException)
            when (ct.IsCancellationRequested)
        {
        }
        catch (InvalidOperationException exception)
        {
            // InvalidOperationException text is shown as is. Any other failure gets the generic
            // message below. Both are dropped if a newer load has run.
            if (generation == _generation)
            {
                _findingsNotices[side] = exception.Message;
            }
        }
        catch
        {
            if (generation == _generation)
            {
                _findingsNotices[side] =
                    "Review unavailable. Refresh Changes and try again.";
            }
        }
        finally
        {
            // Under cancellation this is left alone: ResetReviewSource has already cleared it, or
            // the component is disposed.
            if (!ct.IsCancellationRequested)
            {
                _runningReview = null;
            }
        }
        if (ct.IsCancellationRequested)
        {
            return;
        }
        // The reload brings in the new run and bumps _generation, which invalidates handlers
        // captured before it.
        await LoadAsync();
        if (!ct.IsCancellationRequested)
        {
            await OnReviewCompleted.InvokeAsync();
        }
    }

    /// <summary>
    /// Saves the viewed flag for one side. Unlike starting a run, it ignores ReviewHold, but the
    /// view's revision must equal the displayed review's revision. A per-side entry in
    /// _viewedWrites blocks overlapping saves.
    /// </summary>
    private async Task SaveViewedAsync(
        GitReviewSide side,
        StructuredReviewView? shown,
        int generation,
        bool viewed)
    {
        if (_loading || generation != _generation || !MatchesView(side, shown)
            || shown?.Revision is not { } expected
            || expected != _review?.Revision
            || !_viewedWrites.Add(side))
        {
            return;
        }
        // The side's notice is cleared up front, so only this save's outcome can show.
        var ct = _sourceLifetime.Token;
        _findingsNotices.Remove(side);
        try
        {
            // The view's ViewedVersion is passed along with the expected revision.
            await Runner.SetReviewViewedAsync(
                expected, side, shown.ViewedVersion, viewed, ct);
        }
        catch (OperationCanceledException)
            when (ct.IsCancellationRequested)
        {
        }
        catch (InvalidOperationException exception)
        {
            // Notices are written only if no newer load has started.
            if (generation == _generation)
            {
                _findingsNotices[side] = exception.Message;
            }
        }
        catch
        {
            if (generation == _generation)
            {
                _findingsNotices[side] =
                    "Viewed could not be saved. Refresh Changes and try again.";
            }
        }
        finally
        {
            if (!ct.IsCancellationRequested)
            {
                // Releases the side for another save. Under cancellation ResetReviewSource has
                // already cleared the set.
                _viewedWrites.Remove(side);
            }
        }
        if (!ct.IsCancellationRequested)
        {
            // Reload so the saved flag and its version come back from the runner.
            await LoadAsync();
        }
    }

    /// <summary>
    /// Identity, not equality: every load stores new view instances, so buttons from an older
    /// render stop matching. Two nulls match, but callers then reject the missing revision.
    /// </summary>
    private bool MatchesView(GitReviewSide side, StructuredReviewView? shown)
        => ReferenceEquals(_findings.GetValueOrDefault(side), shown);

    /// <summary>
    /// Forwards a picker change only if no load has happened since the render and the choices it
    /// started from are still current, so a stale edit cannot overwrite newer settings.
    /// </summary>
    private Task ChangeReviewersAsync(
        int generation,
        ReviewReviewerChoices expected,
        ReviewReviewerChoices choices)
        => generation == _generation && expected == ReviewerChoices
            ? ReviewerChoicesChanged.InvokeAsync(choices)
            : Task.CompletedTask;

    /// <summary>Loads model IDs for one selected review-only reviewer lane.</summary>
    private async Task LoadReviewerCatalogAsync(
        int generation, bool second, string laneName)
    {
        // The lane must exist in the workspace, must not be native, and must still be the pick for
        // the requested slot.
        if (generation != _generation
            || ReviewerWorkspace is not { } workspace
            || workspace.Lanes.FirstOrDefault(lane =>
                lane.Name == laneName && !lane.IsNative) is not { } lane
            || ReviewerPick(second)?.Lane != laneName)
        {
            return;
        }
        var ct = _sourceLifetime.Token;
        // The placeholder is shown at once, and its reference later identifies this load.
        var pending = new ReviewReviewerCatalog(
            lane.Name,
            [],
            "Loading model IDs…");
        SetCatalog(second, pending);
        ReviewReviewerCatalog catalog;
        try
        {
            // Model discovery is a network/provider concern. MileVan keeps
            // it off the renderer thread and bounds it independently.
            catalog = await Task.Run(async () =>
            {
                // Bounded to 20 seconds and linked to the source token. A timeout does not cancel
                // ct, so it falls to the catch-all and yields the unavailable catalog.
                using var timeout = CancellationTokenSource
                    .CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                // A fresh scope per load resolves the model catalog from the workspace's own
                // services and disposes them afterwards.
                using var scope = workspace.Services.CreateScope();
                var models = await scope.ServiceProvider
                    .GetRequiredService<CodingModelCatalog>()
                    .GetCatalogAsync(lane, timeout.Token);
                // Example: 12 models and no unavailable reason gives "12 model IDs available. Type
                // to filter." When a reason is present, the returned models are still passed with
                // the fallback text.
                return new ReviewReviewerCatalog(
                    lane.Name,
                    models.Models,
                    models.UnavailableReason is null
                        ? $"{models.Models.Count} model IDs available. Type to filter."
                        : "Model list unavailable. You can enter an exact model ID.");
            }, ct);
        }
        catch (OperationCanceledException)
            when (ct.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            catalog = new ReviewReviewerCatalog(
                lane.Name,
                [],
                "Model list unavailable. You can enter an exact model ID.");
        }
        // The result is applied only if nothing moved: the token is live, the workspace is the
        // same instance, the slot still picks this lane, and the placeholder still fills the slot.
        // A newer load for the slot wins.
        if (!ct.IsCancellationRequested
            && ReferenceEquals(workspace, ReviewerWorkspace)
            && ReviewerPick(second)?.Lane == laneName
            && ReferenceEquals(second ? _secondCatalog : _primaryCatalog, pending))
        {
            SetCatalog(second, catalog);
        }
    }

    /// <summary>
    /// False selects the primary pick, true the second.
    /// </summary>
    private ReviewReviewerPick? ReviewerPick(bool second)
        => second ? ReviewerChoices.Second : ReviewerChoices.Primary;

    private void SetCatalog(bool second, ReviewReviewerCatalog catalog)
    {
        if (second)
        {
            _secondCatalog = catalog;
        }
        else
        {
            _primaryCatalog = catalog;
        }
    }

    /// <summary>Converts the validated picker value to the Git subsystem record.</summary>
    private static StructuredReviewPick ToPick(ReviewReviewerPick pick)
        => new(pick.Lane, pick.Provider, pick.Model.Trim());

    /// <summary>Projects bounded Coding findings.</summary>
    private ReviewFindingsView? ProjectFindings(StructuredReviewView? shown)
    {
        // Builds the display state for one findings view. A missing view renders nothing.
        if (shown is null)
        {
            return null;
        }
        var currentRevision = _review?.Revision;
        // Current means not loading and the view's revision equals the displayed review's
        // revision.
        var current = !_loading
            && shown.Revision is not null
            && shown.Revision == currentRevision;
        // Viewed requires complete revision-authenticated state and a ready
        // immutable run.
        var viewed = shown.Viewed;
        // The viewed control counts as current only when no save for this side is in flight.
        var viewedCurrent = current && !_viewedWrites.Contains(shown.Side);
        return new ReviewFindingsView(
            current,
            viewed,
            viewedCurrent,
            _loading ? ReviewFindingsFreshness.Unknown
                : shown.Freshness switch
                {
                    StructuredReviewFreshness.Current => ReviewFindingsFreshness.Current,
                    StructuredReviewFreshness.Stale => ReviewFindingsFreshness.Stale,
                    _ => ReviewFindingsFreshness.Unknown,
                },
            _findingProjections.GetValueOrDefault(shown.Side));
    }

    /// <summary>
    /// Flattens a run into view records. Confidence is formatted as a whole percent in the current
    /// culture, so 0.85 shows as "85%" under en-US. Line sides get labels that depend on which diff
    /// the run covered.
    /// </summary>
    private static ReviewFindingsRunView? ProjectRun(StructuredReviewRun? run)
        => run is null
            ? null
            : new ReviewFindingsRunView(
                SourceDetails(run.Revision),
                run.HunkCount,
                run.LineCount,
                run.Opinions.Select(opinion => new ReviewOpinionView(
                    new ReviewReviewerPick(
                        opinion.Requested.Lane,
                        opinion.Requested.Provider,
                        opinion.Requested.Model),
                    opinion.OperationalRoute,
                    opinion.ReportedModel,
                    ProjectOutcome(opinion.Outcome),
                    opinion.Findings
                        .Select(finding => new ReviewFindingView(
                            finding.Severity,
                            finding.File,
                            LineSide(run.Side, finding.Side),
                            finding.StartLine,
                            finding.EndLine,
                            finding.Explanation,
                            finding.Evidence,
                            finding.Confidence.ToString(
                                "P0",
                                System.Globalization.CultureInfo.CurrentCulture),
                            finding.SuggestedTest))
                        .ToArray(),
                    opinion.Status))
                .ToArray());

    /// <summary>
    /// Any outcome not listed shows as Malformed.
    /// </summary>
    private static ReviewOpinionState ProjectOutcome(
        StructuredReviewOutcome outcome)
        => outcome switch
        {
            StructuredReviewOutcome.NoRelevantFindings =>
                ReviewOpinionState.Empty,
            StructuredReviewOutcome.FindingsPresent =>
                ReviewOpinionState.Findings,
            StructuredReviewOutcome.Insufficient =>
                ReviewOpinionState.Unavailable,
            StructuredReviewOutcome.Abstained =>
                ReviewOpinionState.Refused,
            StructuredReviewOutcome.Cancelled =>
                ReviewOpinionState.Unavailable,
            StructuredReviewOutcome.NeedsCommandOutput =>
                ReviewOpinionState.Held,
            _ => ReviewOpinionState.Malformed,
        };

    /// <summary>
    /// A staged diff compares HEAD with the index, and an unstaged diff compares the index with the
    /// working file. The last arm covers every remaining pair, including unstaged After.
    /// </summary>
    private static string LineSide(
        GitReviewSide diff,
        StructuredReviewLineSide side) => (diff, side) switch
    {
        (GitReviewSide.Staged, StructuredReviewLineSide.Before) => "Before (HEAD)",
        (GitReviewSide.Staged, _) => "After (index)",
        (GitReviewSide.Unstaged, StructuredReviewLineSide.Before) => "Before (index)",
        _ => "After (working file)",
    };

    /// <summary>
    /// With a model and a lane, the label is "Provider / model". With a model but no lane, it is
    /// just the model. With no model, it is the fallback.
    /// </summary>
    private static string RouteLabel(
        CodingLane? lane,
        string? model,
        string fallback)
        => model is { } && lane is not null
            ? $"{lane.Provider} / {model}"
            : model ?? fallback;

    /// <summary>
    /// Example: the fallback is present with no lane and state NotConfigured, which gives "Not
    /// configured". With no route snapshot or no fallback, the label is "Not checked".
    /// </summary>
    private string FallbackLabel
        => WorkingRoutes?.Fallback is { } fallback
            ? RouteLabel(
                fallback.Lane,
                fallback.Lane?.Model,
                fallback.State switch
                {
                    CodingRefusalFallbackState.Off => "Off",
                    CodingRefusalFallbackState.NotPreferred => "Preference off",
                    CodingRefusalFallbackState.NotConfigured => "Not configured",
                    CodingRefusalFallbackState.Unavailable => "Unavailable",
                    _ => "Not checked",
                })
            : "Not checked";

    protected override async Task OnParametersSetAsync()
    {
        // RefreshToken is in the key, so bumping it alone forces a fresh read.
        var key = (Runner, ReviewerWorkspace, File.Path, File.OriginalPath, RefreshToken);
        if (_loaded == key)
        {
            return;
        }

        // RefreshToken is left out here, so a refresh reloads but keeps findings, catalogs and
        // in-flight work.
        var sourceChanged = _loaded is not { } previous
            || previous.Runner != Runner
            || previous.Workspace != ReviewerWorkspace
            || previous.Path != File.Path
            || previous.OriginalPath != File.OriginalPath;
        _loaded = key;
        if (sourceChanged)
        {
            ResetReviewSource();
        }
        // Any reload drops a pending Undo confirmation, since its revision may no longer hold.
        _confirmation = null;
        await LoadAsync();
    }

    /// <summary>Reads the current review and its findings for the shown file.</summary>
    private async Task LoadAsync()
    {
        // Incremented before anything else, so every earlier continuation sees a mismatch from
        // here on.
        var generation = ++_generation;
        var ct = _sourceLifetime.Token;
        var runner = Runner;
        var file = File;
        // Undo buttons are recaptured on the next render, so old references are dropped.
        _undoTriggers.Clear();
        _error = null;
        _loading = true;
        try
        {
            // Runner and file were captured above, so the read targets the source as it was when
            // the load began.
            var review = await runner.ReadChangeReviewAsync(
                file.Path, file.OriginalPath, ct);
            if (generation == _generation)
            {
                _review = review;
            }
        }
        catch (OperationCanceledException)
            when (ct.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any failure other than our own cancellation shows its message and clears the review,
            // which hides the diff and action buttons.
            if (generation == _generation)
            {
                _error = exception.Message;
                _review = null;
            }
        }
        // A newer load owns _loading and all displayed state, so this one stops without touching
        // them. Cancellation always comes with such a bump, because a reset is followed by a load
        // and Dispose increments.
        if (generation != _generation)
        {
            return;
        }
        try
        {
            // Findings are read even if the review read failed; they are then read with a null
            // revision.
            await ReadFindingsAsync(runner, file, generation, ct);
        }
        finally
        {
            // Only the latest load clears the loading flag.
            if (generation == _generation)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// Handles a click on a review action. It is ignored while loading or applying, or if the
    /// render's review is no longer the stored instance. Undo only records a confirmation and asks
    /// for focus; other actions apply at once.
    /// </summary>
    private Task RequestAsync(
        GitChangeReview review,
        GitReviewDiff diff,
        GitReviewAction action,
        string? hunk)
    {
        if (_loading || _applying || !ReferenceEquals(review, _review))
        {
            return Task.CompletedTask;
        }
        var command = new GitReviewCommand(review.Revision, diff.Side, action, hunk);
        if (action is not GitReviewAction.Undo)
        {
            return ApplyAsync(command);
        }
        _confirmation = command;
        _focusConfirmation = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The confirmation notice's element reference exists only after rendering, so focus is moved
    /// here, once per request.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focusConfirmation)
        {
            return;
        }
        _focusConfirmation = false;
        if (_confirmation is not null)
        {
            await FocusAsync(_confirmationNotice);
        }
    }

    /// <summary>
    /// Dismisses the pending confirmation and returns focus to the Undo button with the same side
    /// and hunk, if it was captured.
    /// </summary>
    private async Task KeepChangesAsync(GitReviewCommand command)
    {
        if (!ReferenceEquals(_confirmation, command))
        {
            return;
        }
        _confirmation = null;
        if (_undoTriggers.TryGetValue((command.Side, command.HunkId), out var trigger))
        {
            await FocusAsync(trigger);
        }
    }

    /// <summary>
    /// Applies only the confirmation still pending, so a click from a replaced notice does nothing.
    /// </summary>
    private Task ConfirmUndoAsync(GitReviewCommand command)
        => ReferenceEquals(_confirmation, command)
            ? ApplyAsync(command)
            : Task.CompletedTask;

    /// <summary>
    /// Escape in the notice behaves like Keep changes; other keys are ignored.
    /// </summary>
    private Task OnConfirmationKeyAsync(KeyboardEventArgs e, GitReviewCommand command)
        => e.Key == "Escape"
            ? KeepChangesAsync(command)
            : Task.CompletedTask;

    /// <summary>
    /// Focus is best effort: a disconnected JS runtime or a cancelled interop call is ignored.
    /// </summary>
    private static async Task FocusAsync(ElementReference element)
    {
        try
        {
            await element.FocusAsync();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Applies one review command. The guard compares revisions rather than instances, because the
    /// command may come from a confirmation made before a re-render.
    /// </summary>
    private async Task ApplyAsync(GitReviewCommand command)
    {
        if (_loading || _applying || _review?.Revision != command.Revision)
        {
            return;
        }
        // Clearing the confirmation here also covers a non-Undo action that arrives while a
        // confirmation is open.
        _confirmation = null;
        _applying = true;
        _message = _error = null;
        var ct = _sourceLifetime.Token;
        try
        {
            var outcome = await Runner.ApplyChangeReviewAsync(command, ct);
            // The source changed while applying, so the outcome belongs to a source no longer
            // shown.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            _message = outcome.Message;
            // Lets the owning page react, for example by requesting a fresh read.
            await OnApplied.InvokeAsync();
        }
        catch (OperationCanceledException)
            when (ct.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (!ct.IsCancellationRequested)
            {
                _error = exception.Message;
                // After a failed apply the review is cleared, so no actions can target a revision
                // of unknown state until the next load.
                _review = null;
            }
        }
        finally
        {
            if (!ct.IsCancellationRequested)
            {
                _applying = false;
            }
        }
    }

    private static string SideLabel(GitReviewSide side)
        => side is GitReviewSide.Staged ? "Staged" : "Unstaged";

    /// <summary>
    /// Reads the file's two-character Git status: "??" is untracked, and a non-space second
    /// character marks a working-tree change. Example: " M" is true and "M " is false unless
    /// unstaged text exists.
    /// </summary>
    private bool HasUnstagedChange(GitChangeReview review)
        => File.Status == "??"
            || File.Status.Length > 1 && File.Status[1] != ' '
            || review.Unstaged.Text.Length > 0;

    private IEnumerable<GitReviewDiff> VisibleDiffs(GitChangeReview review)
    {
        // Staged is shown if it has text or actions, or if the first status character is neither a
        // space nor '?'. Example: "M " shows it, "??" does not.
        if (review.Staged.Text.Length > 0
            || review.Staged.Actions.Count > 0
            || File.Status.Length > 0 && File.Status[0] is not (' ' or '?'))
        {
            yield return review.Staged;
        }
        if (HasUnstagedChange(review) || review.Unstaged.Actions.Count > 0)
        {
            yield return review.Unstaged;
        }
    }

    /// <summary>
    /// Example: Undo on a hunk becomes "Undo hunk".
    /// </summary>
    private static string ActionLabel(GitReviewAction action, bool hunk)
        => $"{action} {(hunk ? "hunk" : "file")}";

    /// <summary>
    /// A null commit is shown as "unborn"; otherwise at most the first 10 characters are kept.
    /// </summary>
    private static string Short(string? id)
        => id is null ? "unborn" : id[..Math.Min(10, id.Length)];

    private static string SourceDetails(GitChangeReview review)
        => SourceDetails(review.Revision);

    /// <summary>
    /// Four lines: checkout root, HEAD, index entry with trailing NULs trimmed, and the
    /// working-bytes hash. A missing value prints as "unborn" or "absent".
    /// </summary>
    private static string SourceDetails(GitReviewRevision revision)
        => $"Checkout {revision.Source.WorkingRoot}\nHEAD {revision.Source.Commit ?? "unborn"}\n"
            + $"Index entry {revision.IndexEntry?.TrimEnd('\0') ?? "absent"}\nWorking bytes {revision.WorktreeHash ?? "absent"}";

    public void Dispose()
    {
        // The bump comes first, so continuations resumed by the cancellation discard their
        // results.
        _generation++;
        _sourceLifetime.Cancel();
        _sourceLifetime.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Status, error and message lines come first, then the review header and sections. Saved
        // findings without a diff come last, even when no review is loaded.
        if (_loading)
        {
            builder.AddMarkupContent(0,
                "<p class=\"chat-changes__empty\" role=\"status\">Reading the reviewed revision…</p>");
        }
        if (_error is not null)
        {
            builder.OpenElement(1, "p");
            builder.AddAttribute(2, "class", "chat-changes__error");
            builder.AddAttribute(3, "role", "alert");
            builder.AddContent(4, _error);
            builder.CloseElement();
        }
        if (_message is not null)
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "sess-muted");
            builder.AddAttribute(7, "role", "status");
            builder.AddContent(8, _message);
            builder.CloseElement();
        }
        if (_review is { } review)
        {
            var source = review.Revision.Source;
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "sess-muted");
            // The tooltip repeats the full source details shown in the disclosure below.
            builder.AddAttribute(11, "title", SourceDetails(review));
            // The "refs/heads/" prefix is removed. A null branch shows "Detached HEAD".
            builder.AddContent(12,
                source.Branch?.Replace("refs/heads/", "", StringComparison.Ordinal)
                    ?? "Detached HEAD");
            builder.AddMarkupContent(13, " · HEAD ");
            builder.AddContent(14, Short(source.Commit));
            builder.CloseElement();

            builder.OpenElement(16, "details");
            builder.AddMarkupContent(17, "<summary>Reviewed revision</summary>");
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "sc-pre");
            builder.AddContent(20, SourceDetails(review));
            builder.CloseElement();
            builder.CloseElement();

            // A whole-review limitation replaces every diff section and the Undo note.
            if (review.Limitation is not null)
            {
                builder.OpenElement(21, "p");
                builder.AddAttribute(22, "class", "sess-muted");
                builder.AddContent(23, review.Limitation);
                builder.CloseElement();
            }
            else
            {
                foreach (var diff in VisibleDiffs(review))
                {
                    var label = SideLabel(diff.Side);
                    builder.OpenElement(24, "section");
                    builder.AddAttribute(25, "aria-label", label);
                    // Keyed by side, so the staged and unstaged sections keep their identity when
                    // one appears or disappears.
                    builder.SetKey(diff.Side);
                    builder.OpenElement(26, "h4");
                    builder.AddContent(27, label);
                    builder.CloseElement();
                    if (diff.Limitation is not null)
                    {
                        builder.OpenElement(28, "p");
                        builder.AddAttribute(29, "class", "sess-muted");
                        builder.AddContent(30, diff.Limitation);
                        builder.CloseElement();
                    }
                    builder.AddContent(31, FindingsPanel(diff.Side));

                    builder.OpenElement(33, "div");
                    // Keyed by generation and revision, so each load rebuilds the actions and diff
                    // views instead of reusing element state from the previous revision.
                    builder.SetKey((_generation, review.Revision));
                    // File-level actions use a null hunk and sit above the diff.
                    builder.AddContent(34, ReviewActions(review, diff, null));
                    // Without hunks, the whole diff text is shown, capped at 500 lines.
                    if (diff.Hunks.Count == 0)
                    {
                        builder.OpenComponent<DiffView>(35);
                        builder.AddComponentParameter(36, "Diff", diff.Text);
                        builder.AddComponentParameter(37, "MaxLines", 500);
                        builder.CloseComponent();
                    }
                    else
                    {
                        for (var index = 0; index < diff.Hunks.Count; index++)
                        {
                            var hunk = diff.Hunks[index];
                            builder.OpenElement(38, "div");
                            builder.AddAttribute(39, "role", "group");
                            builder.AddAttribute(40, "aria-label", $"{label} hunk {index + 1}");
                            builder.OpenComponent<DiffView>(41);
                            builder.AddComponentParameter(42, "Diff", hunk.Text);
                            builder.AddComponentParameter(43, "MaxLines", 500);
                            builder.CloseComponent();
                            // Per-hunk actions appear only when the diff allows hunk-level
                            // application.
                            if (diff.CanApplyHunks)
                            {
                                builder.AddContent(44, ReviewActions(review, diff, hunk.Id));
                            }
                            builder.CloseElement();
                        }
                    }
                    // Closes the keyed div, then the section.
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // When the file has unstaged changes but Undo is not offered, the reason shown
                // depends on the operating system.
                if (HasUnstagedChange(review)
                    && !review.Unstaged.Actions.Contains(GitReviewAction.Undo))
                {
                    builder.OpenElement(45, "p");
                    builder.AddAttribute(46, "class", "sess-muted");
                    builder.AddContent(47, OperatingSystem.IsWindows()
                        ? "Undo in review applies to existing tracked text files with unchanged file permissions."
                        : "Undo in review requires an exclusive Windows file handle.");
                    builder.CloseElement();
                }
            }
        }
        // These panels cover sides whose diff section is not rendered.
        foreach (var side in SavedFindingSidesWithoutDiff())
        {
            builder.AddContent(48, FindingsPanel(side));
        }
    }

    /// <summary>Renders the review buttons and the undo confirmation for a file or hunk.</summary>
    private RenderFragment ReviewActions(
        GitChangeReview review,
        GitReviewDiff diff,
        string? hunk) => builder =>
    {
        // The trigger key pairs side and hunk. Both the Undo button's captured reference and the
        // notice's placement are matched on it.
        builder.OpenElement(69, "div");
        var trigger = (diff.Side, hunk);
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "sc-row");
        foreach (var action in diff.Actions)
        {
            if (action is GitReviewAction.Undo)
            {
                // aria-expanded is true only while this button's confirmation is open.
                var expanded = _confirmation is { } pending
                    && (pending.Side, pending.HunkId) == trigger;
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "type", "button");
                builder.AddAttribute(74, "class", "sess-btn");
                builder.AddAttribute(75, "aria-expanded", expanded ? "true" : "false");
                // The closure keeps this render's review and diff; RequestAsync rejects them if a
                // newer review has replaced that review.
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                    this, () => RequestAsync(review, diff, action, hunk)));
                // Stored so Keep changes can return focus to this exact button.
                builder.AddElementReferenceCapture(77, value => _undoTriggers[trigger] = value);
                builder.AddContent(78, ActionLabel(action, hunk is not null));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "type", "button");
                builder.AddAttribute(81, "class", "sess-btn");
                // Non-Undo actions go straight to ApplyAsync through RequestAsync.
                builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                    this, () => RequestAsync(review, diff, action, hunk)));
                builder.AddContent(83, ActionLabel(action, hunk is not null));
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // The confirmation notice renders directly below the buttons that raised it.
        if (_confirmation is { } command
            && (command.Side, command.HunkId) == trigger)
        {
            var prompt = hunk is null
                ? "Undo the reviewed changes in this working file?"
                : "Undo these reviewed lines in the working file?";
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "sc-notice sc-notice--warn");
            builder.AddAttribute(86, "role", "group");
            builder.AddAttribute(87, "aria-label", prompt);
            // tabindex -1 lets OnAfterRenderAsync focus the notice without adding it to the tab
            // order.
            builder.AddAttribute(88, "tabindex", "-1");
            builder.AddAttribute(89, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(
                this, e => OnConfirmationKeyAsync(e, command)));
            builder.AddElementReferenceCapture(90, value => _confirmationNotice = value);
            builder.OpenElement(91, "div");
            builder.OpenElement(92, "strong");
            builder.AddContent(93, prompt);
            builder.CloseElement();
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "sc-row");
            builder.OpenElement(97, "button");
            builder.AddAttribute(98, "type", "button");
            builder.AddAttribute(99, "class", "sess-btn");
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => KeepChangesAsync(command)));
            builder.AddContent(101, "Keep changes");
            builder.CloseElement();
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "type", "button");
            builder.AddAttribute(105, "class", "sess-btn");
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => ConfirmUndoAsync(command)));
            builder.AddContent(107, "Confirm undo");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };
}
