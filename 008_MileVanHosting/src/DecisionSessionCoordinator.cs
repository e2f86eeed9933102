/*
 * Chooses and records the model (route plus model) for a workspace session before a turn runs,
 * with separate paths for ordinary sessions (PrepareAsync) and delegated child sessions
 * (PrepareDelegatedAsync). Both paths read the decision settings and may ask the selector for a
 * choice within a clamped timeout. They then re-read the settings revision and discard the answer
 * if it changed. The result is written with an optimistic TrySetSelectionAsync keyed on the
 * selection revision read at the start, and the stored session is re-read so callers get what
 * actually won. After a turn, ObserveAsync and MarkFailedAsync update the same revisioned
 * selection, and the FailureRecovery flag set by MarkFailedAsync is what lets a later continuation
 * in PrepareAsync reassess.
 */
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.LlmRouting.Decisions;

namespace MileVan.Hosting;

public sealed class DecisionSessionCoordinator
{
    private readonly DecisionSettingsStore settings;
    private readonly WorkspaceSessionCatalog sessions;
    private readonly ModelDecisionSelector selector;
    /// <summary>
    /// Optional; when null, RestoreSelectionAsync passes null lane and model to
    /// RestoreLegacySelectionAsync instead of reading a saved job.
    /// </summary>
    private readonly FileConversationJobStore? jobs;
    /// <summary>
    /// Optional; when null, the delegated selector receives an empty eligible list, so the
    /// inherited candidate is the only one it gets.
    /// </summary>
    private readonly IDelegatedModelInventory? delegatedInventory;
    public DecisionSessionCoordinator(
        DecisionSettingsStore settings,
        WorkspaceSessionCatalog sessions,
        ModelDecisionSelector selector,
        FileConversationJobStore? jobs = null,
        IDelegatedModelInventory? delegatedInventory = null)
    {
        this.settings = settings;
        this.sessions = sessions;
        this.selector = selector;
        this.jobs = jobs;
        this.delegatedInventory = delegatedInventory;
    }
    public async Task<PreparedModelSelection> PrepareDelegatedAsync(
        string id,
        string parentId,
        string task,
        bool explicitModelSelection,
        CancellationToken ct = default)
    {
        var child = await sessions.GetAsync(id, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The delegated session no longer exists.");
        // The child must still point at the expected parent and already hold a selection;
        // `starting` is that selection, and its Revision is the expected value for the later
        // write.
        if (child.ParentSessionId != parentId || child.Selection is not { } starting)
        {
            throw new InvalidOperationException("The delegated session does not belong to the starting conversation.");
        }
        // A session counts as owned when it is local-inference-only or has a USD budget limit;
        // owned sessions keep their starting selection without assessment.
        var owned = child.LocalInferenceOnly
            || (await sessions.ReadBudgetAsync(id, ct).ConfigureAwait(false)).LimitUsd is not null;
        if (owned || explicitModelSelection
            || !ModelSelectionPolicy.ShouldAssess(starting))
        {
            return new PreparedModelSelection(
                starting.Route, starting.Model, starting.Revision, null,
                Provenance(starting), RoutineDelegation(child));
        }
        DecisionSelectionSettings config;
        // Cancellation by the caller is rethrown, but any other settings failure keeps the
        // inherited model and reports false for routine delegation.
        try { config = await settings.ReadAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        { return new PreparedModelSelection(
            starting.Route, starting.Model, starting.Revision,
            "Delegation settings are unavailable; kept the inherited model.",
            Provenance(starting), false); }
        if (!config.Enabled || !config.AutoDelegateRoutineTasks)
        {
            return new PreparedModelSelection(
                starting.Route, starting.Model, starting.Revision, null,
                Provenance(starting), RoutineDelegation(child));
        }
        // Null route or model become empty strings here, so the blank check below catches both
        // missing and whitespace values.
        var inherited = new ModelDecisionCandidate(
            "inherited-parent", starting.Route ?? "", starting.Model ?? "",
            "The starting conversation's selected model. Keep this route for difficult, uncertain, broad or consequential work.");
        // Returns with null provenance because no complete inherited identity exists to attribute.
        if (string.IsNullOrWhiteSpace(inherited.Route) || string.IsNullOrWhiteSpace(inherited.Model))
        {
            return new PreparedModelSelection(
                starting.Route, starting.Model, starting.Revision,
                "Delegation assessment kept the inherited route because its complete model identity is unavailable.",
                null, false);
        }
        // These defaults are what the catch block below leaves in place, so a failed assessment
        // keeps the inherited model and classifies it as Uncertain.
        var choice = inherited;
        var classification = DelegationTaskClass.Uncertain;
        string note;
        try
        {
            // The configured timeout is clamped to 1–120 seconds (0 becomes 1, 300 becomes 120),
            // and bounded.Token is handed to each call below. WaitAsync stops waiting on that
            // token even if the inner call ignores it.
            using var bounded = DecisionExecutionBudget.Begin(
                TimeSpan.FromSeconds(Math.Clamp(config.Connection.TimeoutSeconds, 1, 120)),
                ct);
            // The task text is passed through CredentialPatterns.Scrub before it reaches either
            // the inventory or the selector.
            var safeTask = SydeTor.Abstractions.Security.CredentialPatterns.Scrub(task);
            var eligible = delegatedInventory is null
                ? Array.Empty<ModelDecisionCandidate>()
                : await delegatedInventory.GetEligibleAsync(
                    id, safeTask, config.Candidates, bounded.Token)
                    .WaitAsync(bounded.Token).ConfigureAwait(false);
            // The selector call runs inside the scope returned by OpenUnmeteredAsync for the
            // child; the scope is disposed once the choice and note are set.
            using (await sessions.OpenUnmeteredAsync(child.Id, bounded.Token)
                .ConfigureAwait(false))
            {
                var selected = await selector.SelectDelegatedAsync(
                    config.Connection, safeTask,
                    eligible, inherited, bounded.Token)
                    .WaitAsync(bounded.Token).ConfigureAwait(false);
                choice = selected.Candidate;
                classification = selected.TaskClass;
                note = $"Delegation assessment by {selected.DecisionProvider} / "
                    + $"{selected.DecisionModel}: {selected.Reason} Selected "
                    + $"{choice.Route} / {choice.Model}.";
                // The review instruction is appended only when the selector flags it, after the
                // provider, model and reason text.
                if (selected.RequiresCoordinatorReview)
                {
                    note += " The starting agent must verify this worker's evidence. "
                        + "If it fails, review its saved changes and receipts before "
                        + "escalating; never replay an action with an unknown outcome.";
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            // Reached when the timeout cancels bounded.Token or the inventory or selector fails.
            // The exception filter rethrows only when the caller's own token is cancelled.
            note = "Delegation assessment unavailable; kept the starting conversation's "
                + "model. No additional worker route was tried.";
        }
        var applied = false;
        try
        {
            // The settings are re-read after the assessment. A revision mismatch or a failed read
            // both reset the choice to the inherited model.
            var now = await settings.ReadAsync(ct).ConfigureAwait(false);
            applied = now.Revision == config.Revision;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { applied = false; }
        if (!applied)
        {
            choice = inherited;
            classification = DelegationTaskClass.Uncertain;
            note = "Delegation settings changed during assessment; kept the starting conversation's model.";
        }
        // The write succeeds only if the stored selection revision still equals starting.Revision;
        // the assessed selection also carries the task classification.
        applied = await sessions.TrySetSelectionAsync(
            id, starting.Revision,
            ModelSelectionPolicy.Assessed(starting, choice) with { DelegationClass = classification }, ct)
            .ConfigureAwait(false);
        // The session is re-read so the returned route and model are whatever is stored, including
        // a newer selection that beat this write. RequireChild then rejects a session whose parent
        // changed meanwhile.
        var result = await sessions.GetAsync(id, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                "The delegated session was deleted before its model selection completed.");
        RequireChild(result, parentId);
        if (!applied)
        {
            note = "Delegation assessment discarded because the delegated session's "
                + "model selection changed. The newer selection was retained.";
        }
        // If the stored selection has no route, the session's LaneName is used instead.
        return new PreparedModelSelection(
            result.Selection?.Route ?? result.LaneName, result.Selection?.Model,
            result.Selection?.Revision, note, Provenance(result.Selection),
            RoutineDelegation(result));
    }

    private static void RequireChild(WorkspaceSessionInfo child, string parentId)
    {
        if (child.ParentSessionId != parentId)
        {
            throw new InvalidOperationException(
                "The delegated session's ownership changed.");
        }
    }

    /// <summary>
    /// Returns User for a user-chosen or user-origin selection, Automatic for a delegation-assessed
    /// or handoff origin, and null otherwise, including a null state.
    /// </summary>
    private static SydeTor.Abstractions.LlmRouting.LlmOverrideProvenance? Provenance(
        SessionModelSelection? state)
        => state is { UserSelected: true } or { Origin: ModelSelectionOrigin.User }
            ? SydeTor.Abstractions.LlmRouting.LlmOverrideProvenance.User
            : state?.Origin is ModelSelectionOrigin.DelegationAssessed or ModelSelectionOrigin.Handoff
                ? SydeTor.Abstractions.LlmRouting.LlmOverrideProvenance.Automatic
                : null;

    /// <summary>
    /// True only for a child session whose non-user selection was delegation-assessed and
    /// classified Routine.
    /// </summary>
    private static bool RoutineDelegation(WorkspaceSessionInfo? child)
        => child?.ParentSessionId is not null
            && child.Selection is { UserSelected: false } delegated
            && delegated.Origin == ModelSelectionOrigin.DelegationAssessed
            && delegated.DelegationClass == DelegationTaskClass.Routine;

    public async Task<WorkspaceSessionInfo> RestoreSelectionAsync(
        string id,
        CancellationToken ct = default)
    {
        var state = await sessions.GetAsync(id, ct).ConfigureAwait(false);
        // A backfill is attempted only when the session exists but has no selection yet.
        if (state is not null && state.Selection is null)
        {
            // jobs.Load is synchronous, so it runs on the thread pool; ct can only prevent it from
            // starting.
            var legacy = jobs is null ? null : await Task.Run(
                () => jobs.Load(id), ct).ConfigureAwait(false);
            state = await sessions.RestoreLegacySelectionAsync(
                id, legacy?.ActiveLane, legacy?.ActiveModel, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    "The session was deleted before model selection completed.");
        }
        return state;
    }

    public async Task<PreparedModelSelection> PrepareAsync(
        string id, string text, string? lane, string? model, IReadOnlyList<SydeTor.Coding.Routing.CodingLane> lanes,
        bool continuation, CancellationToken ct, bool failedGoalContinuation = false,
        bool allowContinuationRecovery = true)
    {
        var session = await RestoreSelectionAsync(id, ct).ConfigureAwait(false);
        var state = session?.Selection;
        // Without a stored selection, the caller's lane and model are returned with no revision,
        // note or provenance.
        if (state is null)
        {
            return new PreparedModelSelection(lane, model, null,
                null, null, false);
        }
        var owned = session.LocalInferenceOnly
            || (await sessions.ReadBudgetAsync(id, ct).ConfigureAwait(false)).LimitUsd is not null;
        // Owned sessions and calls inside a required local-inference scope keep the stored
        // selection, falling back to the caller's lane and model for null parts.
        if (owned || LocalInferenceTaskScope.Required)
        {
            return new PreparedModelSelection(
                state.Route ?? lane, state.Model ?? model,
                state.Revision, null, Provenance(state), RoutineDelegation(session));
        }

        // A failed-goal continuation marks the in-memory state for failure recovery, but only when
        // the selection is not user-driven and is not a routine delegation.
        if (continuation
            && allowContinuationRecovery
            && failedGoalContinuation
            && !state.UserSelected
            && state.Origin != ModelSelectionOrigin.User
            && !RoutineDelegation(session))
        {
            state = state with { Reassessment = ModelReassessment.FailureRecovery };
        }
        // For example, with continuation true and Reassessment None, assessFailure is false, so
        // the check below returns the current selection unchanged.
        var assessFailure = continuation
            && allowContinuationRecovery
            && state.Reassessment == ModelReassessment.FailureRecovery
            && !RoutineDelegation(session);
        if ((continuation && !assessFailure) || !ModelSelectionPolicy.ShouldAssess(state))
        {
            return new PreparedModelSelection(
                state.Route ?? lane, state.Model ?? model,
                state.Revision, null, Provenance(state), RoutineDelegation(session));
        }

        DecisionSelectionSettings config;
        try { config = await settings.ReadAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            return new PreparedModelSelection(
                state.Route ?? lane, state.Model ?? model, state.Revision,
                "Decision settings are unavailable. Continuing with the current model.",
                Provenance(state), RoutineDelegation(session));
        }
        string? notice = null;
        // When decisions are disabled, this block is skipped and the current selection is returned
        // with no notice.
        if (config.Enabled && ((!continuation) || assessFailure)
            && ModelSelectionPolicy.ShouldAssess(state))
        {
            ModelDecisionCandidate? choice;
            try
            {
                using var bounded = DecisionExecutionBudget.Begin(
                    TimeSpan.FromSeconds(Math.Clamp(config.Connection.TimeoutSeconds, 1, 120)),
                    ct);
                // Only candidates whose route names a supplied lane (case-insensitive) are offered
                // to the selector.
                var available = config.Candidates.Where(c => lanes.Any(l =>
                    l.Name.Equals(c.Route, StringComparison.OrdinalIgnoreCase))).ToArray();
                // During a reassessment, the selector sees the reason and the current route and
                // model ahead of the user's text.
                var stateText = state.Reassessment == ModelReassessment.None ? text
                    : $"Reassessment reason: {state.Reassessment}. Current model: {state.Route}/{state.Model}.\nCurrent user request:\n{text}";
                using (await sessions.OpenUnmeteredAsync(session.Id, bounded.Token)
                    .ConfigureAwait(false))
                {
                    choice = await selector.SelectAsync(
                            config.Connection, stateText, available, bounded.Token)
                        .WaitAsync(bounded.Token).ConfigureAwait(false);
                    notice = $"Automatic selection: {choice.Route} / {choice.Model}.";
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                // In failure recovery, the fallback is the configured candidate that exactly
                // matches the caller's lane and model and whose route is also a supplied lane. Any
                // other failure leaves the choice null.
                choice = assessFailure
                    ? config.Candidates.FirstOrDefault(c => c.Route == lane && c.Model == model
                        && lanes.Any(l => l.Name == c.Route))
                    : null;
                notice = choice is null
                    ? "Decision selection is unavailable. Continuing with the current model."
                    : "Automatic selection is unavailable. Retrying with the configured starting AI; saved work is kept.";
            }
            // A newer request may have changed the settings while this request
            // was assessing. Re-read before writing so its answer cannot resurrect.
            try
            {
                var now = await settings.ReadAsync(ct).ConfigureAwait(false);
                if (now.Revision != config.Revision)
                {
                    choice = null;
                    notice = "Decision settings changed during assessment. Continuing with the current model.";
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                choice = null;
                notice = "Decision settings are unavailable. Continuing with the current model.";
            }
            // The boolean result is ignored here; the re-read below decides whether this write
            // took effect.
            await sessions.TrySetSelectionAsync(
                id, state.Revision, ModelSelectionPolicy.Assessed(state, choice), ct)
                .ConfigureAwait(false);
            var result = await sessions.GetAsync(id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    "The session was deleted before model selection completed.");
            // The notice is kept only if this write produced the stored revision (expected 4,
            // stored 5) and the stored selection is not user-chosen.
            if (result.Selection?.Revision != state.Revision + 1 || result.Selection.UserSelected)
                notice = null;
            state = result.Selection;
        }
        // Routine delegation is judged against the newly stored selection rather than the one read
        // at the start.
        return new PreparedModelSelection(
            state.Route ?? lane, state.Model ?? model,
            state.Revision, notice, Provenance(state),
            RoutineDelegation(session with { Selection = state }));
    }
    /// <summary>
    /// Records the lane actually used for a turn, but only if the selection is still at the
    /// expected revision and not user-driven. Returns expected + 1 when the write wins and null
    /// otherwise.
    /// </summary>
    public async Task<long?> ObserveAsync(
        string id, long? revision, SydeTor.Coding.Routing.CodingLane lane, bool handoff, CancellationToken ct)
    {
        if (revision is long expected
            && (await sessions.GetAsync(id, ct).ConfigureAwait(false))?.Selection is { } state
            && state.Revision == expected
            && !state.UserSelected
            && state.Origin != ModelSelectionOrigin.User)
        {
            var next = state with
            {
                Route = lane.Name, Model = lane.Model,
                Origin = handoff ? ModelSelectionOrigin.Handoff : state.Origin
            };
            return await sessions.TrySetSelectionAsync(id, expected, next, ct).ConfigureAwait(false)
                ? expected + 1 : null;
        }
        return null;
    }

    /// <summary>
    /// Sets FailureRecovery on a matching non-user selection, which lets the next PrepareAsync
    /// continuation reassess via assessFailure.
    /// </summary>
    public async Task MarkFailedAsync(string id, long? revision, CancellationToken ct)
    {
        if (revision is not long expected) return;
        var state = (await sessions.GetAsync(id, ct).ConfigureAwait(false))?.Selection;
        if (state is not null && !state.UserSelected && state.Revision == expected)
            await sessions.TrySetSelectionAsync(
                id, expected, state with { Reassessment = ModelReassessment.FailureRecovery }, ct)
                .ConfigureAwait(false);
    }
}
