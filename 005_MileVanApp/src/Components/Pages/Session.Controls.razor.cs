/*
 * Builds the Session page's composer route controls, model-favorite controls and per-file
 * change-review template as render fragments, and starts, retries, cancels and follows up coding
 * reviews of the task's checkout. Each fragment captures the runner, a generation and a
 * route-preference revision when it renders, and its callbacks hand those captured values to the
 * page's handlers. Review callbacks compare the captured runner with the page's current _runner
 * before they touch shared refresh counters or reviewer picks. StartCodingReviewAsync reads the
 * checkout's diffs and registers a CodingReviewRun with App.Reviews. It then runs the reviewer
 * completions on a background task that finishes the run and re-renders the page if the page has
 * not been disposed.
 */
using MileVan.App.Components.Chat;
using MileVan.App.Components.Shared;
using MileVan.Hosting;
using SydeTor.Agent.Communication;
using SydeTor.Chat.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Coding.Routing;
using SydeTor.Abstractions.LlmRouting;
using MileVan.App.Services;
using SydeTor.Coding.Review;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    // Starting-route controls for the next message: provider, model, refresh, current-run switch,
    // plan mode and follow-up delivery.
    private RenderFragment RoutePickerControls(
        ConversationRunner routePickerRunner,
        int routePickerGeneration,
        string routePickerLaneName,
        CodingLane? routePickerLane,
        string? routePickerModel,
        long routePreferenceRevision,
        bool routePreferenceBusy,
        string? routeSwitchTurnId) => builder =>
    {
        // Each builder call keeps a fixed sequence number for its source position, which Blazor's
        // diffing relies on; the option loop below reuses 8 to 11 on every pass.
        builder.AddMarkupContent(0, "<label class=\"sess-lane-label\" for=\"session-lane\">Provider</label>\n");
        builder.OpenElement(1, "select");
        builder.AddAttribute(2, "id", "session-lane");
        builder.AddAttribute(3, "class", "sess-lane-select");
        builder.AddAttribute(4, "aria-label", "Provider for next message");
        // The select shows the page's current _lane, and it is disabled while a route preference
        // save is busy.
        builder.AddAttribute(5, "value", _lane);
        builder.AddAttribute(6, "disabled", routePreferenceBusy);
        // OnLaneChanged is not called here: it is wrapped as a deferred action and passed to
        // ChangeStartingRouteAsync together with the runner and generation captured at this
        // render; the revision captured here goes to OnLaneChanged itself.
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => ChangeStartingRouteAsync(routePickerRunner, routePickerGeneration,
                () => OnLaneChanged(e, routePreferenceRevision))));
        // Options come from CodingLaneSelections.ForPicker given Lanes and the current lane; the
        // option whose name equals _lane is marked selected.
        foreach (var lane in CodingLaneSelections.ForPicker(Lanes, _lane))
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", lane.Name);
            builder.AddAttribute(10, "selected", lane.Name == _lane);
            builder.AddContent(11, lane.SelectionLabel);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenComponent<ModelPicker>(13);
        builder.AddComponentParameter(14, "OpenAbove", true);
        builder.AddComponentParameter(15, "Value", routePickerModel);
        // A picked model is saved under the lane name captured at this render, again through
        // ChangeStartingRouteAsync with the captured runner and generation.
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this,
            model => ChangeStartingRouteAsync(routePickerRunner, routePickerGeneration,
                () => SaveModelAsync(routePickerLaneName, model, routePreferenceRevision))));
        builder.AddComponentParameter(17, "Models", ModelChoices);
        // The non-short-circuit | on two bools gives the same result as ||: the picker is disabled
        // while models load or a route save is busy.
        builder.AddComponentParameter(18, "Disabled", _modelsLoading | routePreferenceBusy);
        // Keying the picker by lane makes Blazor discard and rebuild it when the provider changes,
        // so no state from the previous lane's picker is reused.
        builder.SetKey(_lane);
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "sess-btn");
        // Refresh is disabled only while models load, not while a route preference save is busy.
        builder.AddAttribute(23, "disabled", _modelsLoading);
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshModelsAsync));
        builder.AddAttribute(25, "aria-label", "Refresh models");
        builder.AddContent(26, "Refresh models");
        builder.CloseElement();

        // The switch button appears only when there is a turn id to switch and a resolved lane;
        // the pattern gives non-null locals that the click lambda captures.
        if (routeSwitchTurnId is { } turnId && routePickerLane is { } switchLane)
        {
            builder.AddMarkupContent(27, "<span class=\"sess-muted\">Model choices set the next message.</span>\n");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "sess-btn");
            builder.AddAttribute(31, "title", $"Request {switchLane.Provider} / {routePickerModel} for this run");
            // The button stays visible but disabled unless CanRequestRouteSwitch accepts the
            // captured runner, generation, turn, lane and model.
            builder.AddAttribute(32, "disabled",
                !CanRequestRouteSwitch(routePickerRunner, routePickerGeneration, turnId, switchLane, routePickerModel));
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => SwitchCurrentRouteAsync(routePickerRunner, routePickerGeneration, turnId, switchLane, routePickerModel)));
            builder.AddContent(34, "Switch current run");
            builder.CloseElement();
        }

        // A missing session or selection counts as not user-selected, so the hint is hidden.
        if (_session?.Selection?.UserSelected ?? false)
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "sess-muted");
            builder.AddAttribute(37, "title",
                "Messages start with your choice. If it refuses, handoff follows your settings. Use /auto to let "
                + DesktopHost.ApplicationTitle + " choose the starting model.");
            builder.AddContent(38, "Starts with your choice");
            builder.CloseElement();
        }

        if (_modelSource != null)
        {
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "sess-muted");
            builder.AddContent(41, _modelSource);
            builder.CloseElement();
        }

        if (_modelsLoading)
            builder.AddMarkupContent(42, "<span class=\"sess-muted\" role=\"status\">Loading models…</span>");

        // The full error text goes in the tooltip, while the visible text says that typed model
        // IDs can still be used.
        if (_modelError != null)
        {
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "sess-muted");
            builder.AddAttribute(45, "title", _modelError);
            builder.AddContent(46, "Model list unavailable; custom IDs still work.");
            builder.CloseElement();
        }

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "type", "button");
        // When plan mode is off the class ends in a trailing space; aria-pressed mirrors the same
        // flag as text.
        builder.AddAttribute(49, "class", "sess-btn " + (_runner.PlanMode ? "sess-btn--active" : ""));
        builder.AddAttribute(50, "aria-pressed", _runner.PlanMode ? "true" : "false");
        builder.AddAttribute(51, "title", "Investigate read-only and propose a plan before changing anything");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlanMode));
        builder.AddContent(53, "Plan first");
        builder.CloseElement();

        // Delivery choice appears only while a turn runs or a goal is unfinished; with an
        // unfinished goal the queue option is labelled as the agent inbox.
        if (_runner.IsRunning || _runner.HasUnfinishedGoal)
        {
            builder.OpenElement(54, "select");
            builder.AddAttribute(55, "class", "sess-lane-select");
            builder.AddAttribute(56, "aria-label", "Follow-up delivery");
            // The value is formatted with BindConverter and the binder writes the posted string
            // back to _sendMode; SetUpdatesAttributeName marks value as the attribute this handler
            // updates, so the renderer keeps the two in step.
            builder.AddAttribute(57, "value", BindConverter.FormatValue(_sendMode));
            builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this,
                value => _sendMode = value, _sendMode));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value", "queue");
            builder.AddContent(61, _runner.HasUnfinishedGoal ? "Send to agent inbox" : "Queue after current work");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n");
            builder.OpenElement(63, "option");
            builder.AddAttribute(64, "value", "steer");
            builder.AddContent(65, "Interrupt and steer now");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (UsesGoalInbox)
        {
            builder.OpenElement(66, "select");
            builder.AddAttribute(67, "class", "sess-lane-select");
            builder.AddAttribute(68, "aria-label", "Goal message kind");
            builder.AddAttribute(69, "value", BindConverter.FormatValue(_goalMessageKind));
            builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder<GoalMessageKind>(this,
                value => _goalMessageKind = value, _goalMessageKind));
            builder.SetUpdatesAttributeName("value");
            // One option per GoalMessageKind value, with the enum value used as both option value
            // and label.
            foreach (var kind in Enum.GetValues<GoalMessageKind>())
            {
                builder.OpenElement(71, "option");
                builder.AddAttribute(72, "value", kind);
                builder.AddContent(73, kind);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    };

    private RenderFragment ModelFavoriteControls(
        ConversationRunner routePickerRunner,
        int routePickerGeneration,
        long routePreferenceRevision,
        bool routePreferenceBusy) => builder =>
    {
        // The favorites component gets its current entry, the list and an availability test;
        // selecting a favorite goes through ChangeStartingRouteAsync with this render's runner and
        // generation.
        builder.OpenComponent<ChatModelFavorites>(0);
        builder.AddComponentParameter(1, "Current", CurrentModelFavorite);
        builder.AddComponentParameter(2, "Favorites", _modelFavorites);
        builder.AddComponentParameter(3, "OnChange",
            EventCallback.Factory.Create<ModelFavoriteChange>(this, ChangeModelFavoriteAsync));
        builder.AddComponentParameter(4, "OnSelect", EventCallback.Factory.Create<ModelFavorite>(this,
            favorite => ChangeStartingRouteAsync(routePickerRunner, routePickerGeneration,
                () => SelectModelFavoriteAsync(favorite, routePreferenceRevision))));
        builder.AddComponentParameter(5, "IsAvailable", new Func<ModelFavorite, bool>(FavoriteAvailable));
        // Disabled while models load, a favorite change is in flight or a route preference save is
        // busy.
        builder.AddComponentParameter(6, "Disabled", (_modelsLoading || _favoriteBusy) | routePreferenceBusy);
        builder.AddComponentParameter(7, "Error", _favoriteError);
        builder.CloseComponent();
    };

    /// <summary>
    /// The outer call captures the runner, task, reviewer picks and route status once; the returned
    /// template then yields one LocalChangeReview per changed file.
    /// </summary>
    private RenderFragment<ChangedFile> LocalChangeReviewTemplate(
        ConversationRunner reviewRunner,
        string reviewTask,
        ReviewReviewerChoices reviewPicks,
        CodingRouteStatusSnapshot taskRoutes) => file => builder =>
    {
        builder.OpenComponent<LocalChangeReview>(0);
        builder.AddComponentParameter(1, "Runner", reviewRunner);
        builder.AddComponentParameter(2, "File", file);
        builder.AddComponentParameter(3, "RefreshToken", _changesReviewRefresh);
        builder.AddComponentParameter(4, "ReviewerWorkspace", App.Workspace);
        builder.AddComponentParameter(5, "WorkingRoutes", taskRoutes);
        builder.AddComponentParameter(6, "ReviewerChoices", reviewPicks);
        builder.AddComponentParameter(7, "ReviewerChoicesChanged", EventCallback.Factory.Create<ReviewReviewerChoices>(this,
            choices => ChangeReviewers(reviewRunner, reviewTask, reviewPicks, choices)));
        builder.AddComponentParameter(8, "OnReviewCompleted", EventCallback.Factory.Create(this, () =>
        {
            // A completed review bumps the budget refresh counter only if its runner is still the
            // page's runner, so a review of a replaced runner leaves the counter alone.
            if (ReferenceEquals(reviewRunner, _runner))
                _reviewBudgetRefresh++;
        }));
        // While DestinationDeliveryBlocked is true the review component receives a reason text
        // that blocks starting; otherwise it receives null.
        builder.AddComponentParameter(9, "ReviewStartBlockedReason",
            DestinationDeliveryBlocked ? "Wait for the inference setting to be confirmed." : null);
        // Applying a change bumps both the page's refresh token and the change-review token, so
        // both views re-read the checkout.
        builder.AddComponentParameter(10, "OnApplied", EventCallback.Factory.Create(this, () => { _refreshToken++; _changesReviewRefresh++; }));
        // Keying on the runner and file path gives a new runner or another file a fresh component
        // instead of reusing one.
        builder.SetKey((reviewRunner, file.Path));
        builder.CloseComponent();
    };

    /// <summary>
    /// Stores the task's reviewer picks while they are still <paramref name="expected"/> and the review
    /// belongs to the page's current runner; a pick from a replaced runner or an older render is dropped.
    /// </summary>
    private void ChangeReviewers(
        ConversationRunner reviewRunner, string reviewTask, ReviewReviewerChoices expected, ReviewReviewerChoices choices)
    {
        // Comparing references rather than values means any replaced runner's picks are ignored,
        // even for the same task.
        if (ReferenceEquals(reviewRunner, _runner))
            App.Reviewers.Change(reviewTask, expected, choices);
    }

    // One reply to a review's threads is saved at a time.
    private readonly ReviewReplyGuard _reviewThreadReplyGuard = new();

    /// <summary>Review actions wait while a turn runs.</summary>
    private bool ActionButtonsDisabled => _runner.IsRunning;

    /// <summary>A task with a goal can have its workspace assessed against it.</summary>
    private bool WorkspaceAssessmentMode => _runner.Goal is not null;

    /// <summary>
    /// The change review of the task's checkout for its epoch and goal, when it read the file at exactly
    /// these committed and working bytes; null otherwise, so a changed file shows no stale review.
    /// </summary>
    private static CodingReviewRun? CurrentReview(
        AppState app, string task, long epoch, SydeTor.Agent.Continual.ContinualObjectiveSnapshot? goal,
        string repositoryRoot, string relativePath, string? previousSha256, string? sha256)
        => app.Reviews.Current(task, epoch, goal?.Id, repositoryRoot) is { } run
            && run.Covers(relativePath, previousSha256, sha256) ? run : null;

    private async Task CreateReviewThreadAsync(
        CodingReviewRun run, ChangedFile file, ReviewThreadCreate create, CancellationToken cancellation)
    {
        // The event log path is null when there is no session, and it is passed on as is.
        await App.Reviews.CreateThreadAsync(_session?.EventLogPath, run, file, create, cancellation);
        StateHasChanged();
    }

    private async Task ResolveReviewThreadAsync(
        CodingReviewRun run, ChangedFile file, ReviewThreadResolve resolve, CancellationToken cancellation)
    {
        // The changed file is accepted for a matching signature but is not passed to the resolve
        // call.
        await App.Reviews.ResolveThreadAsync(_session?.EventLogPath, run, resolve, cancellation);
        StateHasChanged();
    }

    private async Task ReplyToReviewThreadAsync(CodingReviewRun run, ReviewThreadReply reply, CancellationToken cancellation)
    {
        await App.Reviews.ReplyAsync(_session?.EventLogPath, run, reply, cancellation);
        StateHasChanged();
    }

    private Task StartReviewAsync() => StartCodingReviewAsync(CodingReviewMode.Review);

    private Task StartWorkspaceAssessmentAsync() => StartCodingReviewAsync(CodingReviewMode.Assessment);

    /// <summary>
    /// Retrying and restarting both start a new review in the old run's mode; the old run object
    /// itself is not reused.
    /// </summary>
    private Task RetryReviewAsync(CodingReviewRun run) => StartCodingReviewAsync(run.Mode);

    private Task RestartReviewAsync(CodingReviewRun run) => StartCodingReviewAsync(run.Mode);

    /// <summary>
    /// Cancels through App.Reviews by run id; nothing is awaited.
    /// </summary>
    private void CancelReviewAsync(CodingReviewRun run) => App.Reviews.Cancel(run.RunId);

    /// <summary>Sends the review's findings to the task's agent as the next message.</summary>
    private Task FixWithReviewAgentAsync(CodingReviewRun run) => SendAsync(ReviewFixPrompt(run));

    /// <summary>Queues the review's findings for the agent, to run after the current work.</summary>
    private async Task FixInBackgroundAsync(CodingReviewRun run)
    {
        // The queued prompt uses the page's current lane and model plus the saved mode and
        // handoff-on-refusal preference; the note reports whether the runner accepted it.
        var preferences = App.Preferences.Current;
        var queued = await _runner.AddQueuedPromptAsync(ReviewFixPrompt(run), _lane, preferences.Mode,
            preferences.HandOffOnRefusal, _model);
        AddNote(queued ? "info" : "warn", queued
            ? "The review's fix was queued; the agent takes it up after the current work."
            : "The review's fix could not be queued.");
    }

    /// <summary>
    /// The review's result text is appended to a fixed instruction after a blank line.
    /// </summary>
    private static string ReviewFixPrompt(CodingReviewRun run) =>
        "Fix the problems that this review of the task's changes found, then say what you changed:\n\n" + run.Result;

    /// <summary>
    /// Reviews the task's uncommitted changes (or assesses them against the goal) with the picked
    /// reviewers, or the task's lane and model when none is picked. The answers are published on the
    /// run; the run is cancelled with the runner or from the review control.
    /// </summary>
    private async Task StartCodingReviewAsync(CodingReviewMode mode)
    {
        // A review needs a session, a working root and a changes source, and it never starts while
        // a turn runs.
        if (_session is not { } session || _workingRoot is not { } root || _changesSource is not { } source || ActionButtonsDisabled)
            return;
        // The completion service is resolved from the workspace's services; with no workspace or
        // no registered service it is null.
        var completion = App.Workspace?.Services.GetService(typeof(IModelPanelCompletion)) as IModelPanelCompletion;
        var picks = App.Reviewers.Read(SessionId);
        // With no primary pick the page's lane and model review alone; otherwise the primary and,
        // when UseSecond is set, the second pick are used, and OfType drops a null second. Each is
        // matched to a non-native lane by name, and a blank model keeps the lane's own model, so a
        // pick of lane "a" with model "" reviews with lane a's model.
        var reviewers = (picks.Primary is null
                ? [(_lane, _model)]
                : new[] { picks.Primary, picks.UseSecond ? picks.Second : null }.OfType<ReviewReviewerPick>().Select(p => (p.Lane, (string?)p.Model)))
            .Select(p => Lanes.FirstOrDefault(l => l.Name == p.Item1 && !l.IsNative) is { } lane
                ? lane with { Model = string.IsNullOrWhiteSpace(p.Item2) ? lane.Model : p.Item2 } : null)
            .ToList();
        // A null entry means a pick named a native or unknown lane; the whole review is refused
        // rather than run with the others.
        if (completion is null || reviewers.Count == 0 || reviewers.Any(r => r is null))
        {
            AddNote("warn", "Choose an API model to review with; a native agent lane works on the checkout itself.");
            return;
        }
        var goal = _runner.Goal;
        // The runner is captured so the review stays tied to it even if _runner is replaced while
        // the diffs are read.
        var runner = _runner;
        ChangesSnapshot snapshot;
        var material = new System.Text.StringBuilder();
        try
        {
            snapshot = await source.GetStatusAsync(runner.CancellationToken);
            // A status error is rethrown as InvalidOperationException so the same catch handles
            // it.
            if (snapshot.Error is { } failed) throw new InvalidOperationException(failed);
            // Only the first 50 changed files are diffed, each diff followed by a newline.
            foreach (var file in snapshot.Files.Take(50))
                material.Append((await source.GetDiffAsync(file, runner.CancellationToken)).Text).Append('\n');
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or OperationCanceledException)
        {
            // Only invalid-operation, IO and cancellation failures are caught here; any other
            // exception propagates.
            AddNote("warn", "The changes could not be read for review.", error.Message);
            return;
        }
        var question = mode == CodingReviewMode.Assessment && goal is not null
            ? "Assess whether these changes meet the task's goal: " + goal.ObjectiveText
                + "\nSay what is done, what is missing and what is wrong, each with its file."
            : "Review these uncommitted changes. List each problem with its file and line, why it matters and how to fix it; say plainly if you find none.";
        // The diff material is cut to its first 100,000 characters: 130,000 characters of diffs
        // send only the first 100,000.
        var prompt = question + "\n\n" + (material.Length > 100_000 ? material.ToString(0, 100_000) : material.ToString());
        // The run id is a GUID in "N" form, 32 hex digits with no dashes; reviewers are labelled
        // "lane / model".
        var run = new CodingReviewRun(Guid.NewGuid().ToString("N"), SessionId, session.TaskEpoch, goal?.Id, root, mode,
            snapshot.Files, reviewers.Select(r => r!.Name + " / " + r.Model).ToList());
        // Begin supplies the token the background work uses, given the runner's token.
        var token = App.Reviews.Begin(run, runner.CancellationToken);
        // The work is not awaited, so the click handler returns at once and the result arrives
        // through App.Reviews.
        _ = Task.Run(async () =>
        {
            string? result = null, error = null;
            try
            {
                // All reviewers are asked in parallel, each call passed 4,000; if any call throws,
                // WhenAll throws and no answers are kept. Answers are joined with blank lines in
                // reviewer order.
                var answers = await Task.WhenAll(reviewers.Select(r => completion.CompleteAsync(r!, prompt, 4_000, token)));
                result = string.Join("\n\n", answers);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation counts only when the run's own token was cancelled; the run is
                // marked cancelled and then finished with no result or error.
                App.Reviews.Cancel(run.RunId);
            }
            catch (Exception failure)
            {
                // Every other failure, including a cancellation not raised by this token, is
                // recorded as the run's error.
                error = failure.Message;
            }
            // Finish is reached on every path, so each begun run is closed.
            App.Reviews.Finish(run.RunId, result, error);
            // InvokeAsync moves the re-render onto the renderer's context; a disposed page is not
            // re-rendered.
            if (!_disposed) await InvokeAsync(StateHasChanged);
        });
    }

    /// <summary>Claims of the reply in flight for each review run.</summary>
    private sealed class ReviewReplyGuard
    {
        /// <summary>
        /// Run ids are compared ordinally, and the set itself serves as the lock object.
        /// </summary>
        private readonly HashSet<string> _claimed = new(StringComparer.Ordinal);

        public bool TryClaim(string runId)
        {
            // Add returns false when the run is already claimed, so a second reply to the same run
            // is refused until release.
            lock (_claimed) return _claimed.Add(runId);
        }

        public void Release(string runId)
        {
            // Releasing an id that was never claimed leaves the set unchanged.
            lock (_claimed) _claimed.Remove(runId);
        }
    }
}
