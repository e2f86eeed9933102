/*
 * Builds a display record for a chat session's current activity by combining three sources: an
 * optional continual-objective snapshot, the saved transcript entries and an optional conversation
 * plan. Create first picks a state label, using the objective status where there is one and
 * otherwise the job state. It then narrows the transcript to the current turn, which may override
 * that state for pending input or for receipts that need inspection. Next it chooses an action
 * line through a fixed priority chain, taken from tool calls, phases, streamed commentary or the
 * plan. The small static helpers shape the labels and keep visible text to 280 characters.
 */
using MileVan.Hosting;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Presents recent saved session entries as the user's current work. Continual-task
/// provenance remains the authority for status, outcome, and durable progress.
/// </summary>
public sealed record SessionActivityView(string State, bool Busy, string Action, string Update, DateTimeOffset? RecordedAt, string? Reason, string? Diagnostics, DateTimeOffset? RetryAt)
{
    /// <summary>
    /// Used as the fallback label, and also compared against so that an unrecognised tool never
    /// counts as a specific tool in the action text.
    /// </summary>
    const string GenericToolAction = "Working on the next step";
    /// <summary>
    /// These defaults apply only when a view is constructed directly; Create always sets the label
    /// from whether commentary is streaming or comes from an earlier saved result.
    /// </summary>
    public string UpdateLabel { get; init; } = "Last recorded commentary";
    public string RecordedAtLabel { get; init; } = "Entry recorded";
    public DateTimeOffset? ActionStartedAt { get; init; }
    public string? PlanStep { get; init; }
    public DateTimeOffset? PlanRecordedAt { get; init; }
    public bool NeedsInspection { get; init; }
    /// <summary>Complete streamed commentary or result text. The visible Update remains bounded.</summary>
    public string? FullUpdate { get; init; }

    /// <summary>
    /// With no objective status (a null goal, or useGoalState false), a running job reads
    /// "Working", and a stopped one maps "Failed", "Interrupted" or "Incomplete" to "Needs
    /// attention", "Completed" to "Answer ready" and anything else to "Ready".
    /// </summary>
    public static SessionActivityView Create(bool running, string jobState, SydeTor.Agent.Continual.ContinualObjectiveSnapshot? goal, IReadOnlyList<TranscriptEntry> entries, string? localStatus = null, string? phase = null, bool useGoalState = true, SydeTor.Coding.Planning.ConversationPlan? plan = null, DateTime? jobStartedUtc = default, string? focus = null)
    {
        if (!useGoalState) { goal = null; }
        var state = goal?.Status switch
        {
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Paused => "Paused",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.BlockedExternal => "Needs your input",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Deferred => "Waiting to retry",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.RetryWaiting => goal.NextAttemptAtUtc is { } ? "Waiting to retry" : "Needs attention",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Failed or SydeTor.Agent.Continual.ContinualObjectiveStatus.InvariantViolation or SydeTor.Agent.Continual.ContinualObjectiveStatus.Compromised => "Needs attention",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.PendingVerification => running ? "Checking results" : "Verification pending",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Verified => "Verified complete",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Cancelled => "Cancelled",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Draft => "Not running",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Attempting => running ? "Working" : "Not running",
            _ => running ? "Working" : jobState switch { "Failed" or "Interrupted" or "Incomplete" => "Needs attention", "Completed" => "Answer ready", _ => "Ready" }
        };
        // A phase such as "Reviewing changes" refines a plain "Working" into a review state; other
        // phases leave it as it is.
        if (running && state == "Working" && AssistanceState(phase) is { } assistanceState) { state = assistanceState; }
        // The `is` pattern binds before `&&`, so this reads running && (state is one of the listed
        // labels); paused, failed or waiting states are never treated as active assistance.
        bool assistance = running && state is "Working" or "Checking results" or "Reviewing" or "Getting opinions" or "Addressing review";
        // If no non-continuation user entry exists, LastOrDefault yields the default tuple, so the
        // index is 0 and the whole transcript counts as the turn.
        var lastUser = entries.Select((entry, index) => (entry, index)).LastOrDefault(x => x.entry is UserEntry user && !user.IsContinuation).index;
        // Skip keeps the user entry itself; when a job start time is given, entries from before
        // that job are dropped even if they are in the same turn.
        var turn = entries.Skip(lastUser).Where(e => !jobStartedUtc.HasValue || e.AtUtc >= jobStartedUtc.Value).ToArray();
        var pending = turn.LastOrDefault(e => e is PermissionEntry { IsPending: true } or QuestionEntry { IsPending: true });
        // A pending permission or question outranks active work, and clearing assistance makes the
        // action fall through to the idle "Needs your input" text.
        if (assistance && pending is not null) { state = "Needs your input"; assistance = false; }
        // The policy is checked against each receipt with the full receipt list, and a single
        // match is enough for the job to show as checking earlier work.
        var replaying = assistance && goal?.Receipts.Any(receipt => SydeTor.Agent.Continual.ContinualReceiptResolutionPolicy.NeedsInspection(receipt, goal.Receipts)) == true;
        if (replaying) { state = "Checking earlier work"; }
        var lastTool = turn.OfType<MileVan.Hosting.ToolCallEntry>().LastOrDefault(e => e.State == MileVan.Hosting.ToolCallState.Running);
        var lastAssistant = turn.OfType<MileVan.Hosting.AssistantEntry>().LastOrDefault(e => !string.IsNullOrWhiteSpace(e.Text));
        var streaming = assistance && lastAssistant?.IsStreaming == true;
        var currentPlan = plan?.Current;
        // A plan counts as fresh only if it was updated at or after the job start, so a plan left
        // over from an earlier job does not serve as the action fallback.
        var freshPlan = currentPlan is not null && (!jobStartedUtc.HasValue || plan!.UpdatedUtc >= jobStartedUtc.Value);
        var recordedStatus = UsefulPhase(localStatus, state);
        var recordedPhase = UsefulPhase(phase, state);
        var scopedFocus = UsefulPhase(focus, state);
        var toolAction = lastTool is null ? null : ActionLabel(lastTool.ToolName);
        var specificTool = toolAction is null || string.Equals(toolAction, GenericToolAction, StringComparison.Ordinal) ? null : toolAction;
        var assistanceFor = assistance && state is "Reviewing" or "Getting opinions" or "Addressing review";
        var assistanceDetail = assistanceFor ? TrimAssistancePrefix(recordedPhase, state) : null;
        // A local status that starts with "Waiting" is carried separately so that it can be
        // appended to review actions in parentheses.
        var runtimeWait = recordedStatus is not null && recordedStatus.StartsWith("Waiting", StringComparison.OrdinalIgnoreCase) ? recordedStatus : null;
        // True when the only thing to show is a fresh plan; in that case the action already shows
        // the plan, so PlanStep is suppressed to avoid showing it twice.
        var initializing = assistance && !assistanceFor && lastTool is null && recordedStatus is null && scopedFocus is null && !streaming && recordedPhase is null && freshPlan;
        // For ordinary active work the first non-null item wins, in this order: specific tool,
        // focus, any tool label, local status, streaming notice, phase, plan summary, placeholder.
        var action = replaying
            ? "Finding where the job stopped so it can continue without duplicating work."
            : assistanceFor
                ? BuildAssistanceAction(assistanceDetail, specificTool, runtimeWait, recordedStatus)
                : assistance
                    ? (specificTool ?? scopedFocus ?? toolAction ?? recordedStatus ?? (streaming ? "Receiving agent commentary" : recordedPhase ?? (freshPlan ? $"Recorded plan · {plan!.CompletedCount}/{plan.Total} marked done: {Brief(currentPlan!.Content)}" : "No current action reported yet.")))
                    : state switch
                    {
                        "Paused" => "Work is paused. Inbox messages remain saved.",
                        "Needs your input" => "A response is needed before work can continue.",
                        "Waiting to retry" => "The saved work is waiting for its next attempt.",
                        "Needs attention" => "Work stopped. Review what happened before continuing.",
                        "Not running" or "Verification pending" => "Saved work is not currently running.",
                        _ => "No action is running."
                    };
        var updateText = lastAssistant?.Text ?? goal?.LastOutput;
        // While streaming only the tail is shown, so the newest words stay visible; finished text
        // is shown whole after trimming.
        var displayUpdate = string.IsNullOrWhiteSpace(updateText) ? "No progress update recorded yet." : streaming ? Tail(updateText!) : updateText.Trim();
        DateTimeOffset? updateAt = lastAssistant is null ? null : new DateTimeOffset(DateTime.SpecifyKind(lastAssistant.AtUtc, DateTimeKind.Utc));
        var reason = goal?.LastFailure;
        // The error notice is looked up across all entries, not only the current turn, so an error
        // from an earlier turn can be given as the reason.
        if (reason is null && state == "Needs attention") { reason = entries.OfType<MileVan.Hosting.NoticeEntry>().LastOrDefault(e => e.Kind == MileVan.Hosting.NoticeKind.Error)?.Text; }
        // The first matching case wins: replay, then a compromised objective, then a state that
        // needs attention, then pending input, where the permission title or question text is
        // shown directly.
        var description = replaying ? "No action is needed from you while the app checks the saved work."
            : goal?.Status == SydeTor.Agent.Continual.ContinualObjectiveStatus.Compromised ? "Your saved work is kept. Choose Resume to let the agent check where it stopped and try to continue."
            : state == "Needs attention" ? "The agent could not finish this step. Open the saved work below to see the result and available recovery actions."
            : state == "Needs your input" ? (pending is MileVan.Hosting.PermissionEntry p ? p.Title : pending is MileVan.Hosting.QuestionEntry q ? q.Question : "Open the agent inbox below to see what information is needed.")
            : null;
        // RetryAt is set only in the "Waiting to retry" state. FullUpdate is set only when
        // streamed text is longer than the 280 characters that Tail keeps, so the complete text is
        // still available.
        return new(state, running && assistance, action, displayUpdate, updateAt, description, reason, state == "Waiting to retry" ? goal?.NextAttemptAtUtc : null) { UpdateLabel = lastAssistant is null ? "Previous saved result" : streaming ? "Live commentary" : "Last recorded commentary", RecordedAtLabel = streaming ? "Commentary began" : "Entry recorded", ActionStartedAt = assistance && lastTool is not null ? Utc(lastTool.AtUtc) : null, PlanStep = currentPlan is null || initializing ? null : $"Saved plan · {plan!.CompletedCount}/{plan.Total} marked done: {currentPlan.Content}", PlanRecordedAt = currentPlan is not null && plan!.UpdatedUtc != default ? Utc(plan.UpdatedUtc) : null, NeedsInspection = replaying || state == "Needs attention", FullUpdate = streaming && updateText?.Length > 280 ? updateText : null };
    }

    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting its clock time, so stored times are
    /// taken to be UTC already.
    /// </summary>
    static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Tool names are matched exactly and are case-sensitive; any name not listed falls back to the
    /// generic label.
    /// </summary>
    static string ActionLabel(string tool) => tool switch
    {
        "goal_marketing.research" => "Finding suitable businesses",
        "goal_marketing.research_read" or "goal_marketing.buyers" => "Checking the businesses found",
        "goal_marketing.save_buyer" => "Saving a contact and follow-up in CRM",
        "goal_marketing.submit" => "Saving marketing drafts in CRM",
        "goal_marketing.verify" => "Checking the saved results",
        "goal_marketing.read" or "goal_prompt.read" => "Reviewing the goal and saved work",
        "goal_reports.list" or "goal_results.list" => "Reviewing earlier results",
        "fs.read_file" or "fs.read_json" => "Reading a saved file",
        "fs.search" or "fs.grep" or "fs.glob" or "fs.list" => "Searching files",
        "git.status" => "Checking git status",
        "git.diff" => "Inspecting git diff",
        "git.log" => "Checking git history",
        "browser.open" => "Opening the website",
        "desktop.inspect" => "Checking the open window",
        _ => GenericToolAction
    };

    /// <summary>
    /// Prefixes are compared ignoring case after trimming; "Selecting review" counts as "Getting
    /// opinions", and a phase with no match returns null so the state stays as it is.
    /// </summary>
    static string? AssistanceState(string? phase)
    {
        var value = phase?.Trim();
        if (string.IsNullOrEmpty(value)) { return null; }
        if (value.StartsWith("Reviewing", StringComparison.OrdinalIgnoreCase)) { return "Reviewing"; }
        if (value.StartsWith("Getting opinion", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("Selecting review", StringComparison.OrdinalIgnoreCase)) { return "Getting opinions"; }
        if (value.StartsWith("Addressing review", StringComparison.OrdinalIgnoreCase)) { return "Addressing review"; }
        return null;
    }

    /// <summary>Removes the state prefix from run-level phases while keeping specific model labels.</summary>
    static string? TrimAssistancePrefix(string? runPhase, string state)
    {
        if (string.IsNullOrWhiteSpace(runPhase)) { return null; }
        // For example, "Reviewing with a second model" under the "Reviewing" state becomes "with a
        // second model"; the trailing space in each prefix means the bare word is not stripped to
        // empty.
        if (state == "Reviewing" && runPhase.StartsWith("Reviewing ", StringComparison.OrdinalIgnoreCase)) { return runPhase["Reviewing ".Length..].Trim(); }
        if (state == "Getting opinions" && runPhase.StartsWith("Getting opinion ", StringComparison.OrdinalIgnoreCase)) { return runPhase["Getting opinion ".Length..].Trim(); }
        if (state == "Addressing review" && runPhase.Equals("Addressing review findings", StringComparison.OrdinalIgnoreCase)) { return "Applying findings from the independent review"; }
        return runPhase;
    }

    /// <summary>
    /// With tool "Searching files", detail "plan.md" and wait "Waiting for quota", the result is
    /// "Searching files · plan.md (Waiting for quota)"; the wait is not added when the base text
    /// already contains it.
    /// </summary>
    static string BuildAssistanceAction(string? detail, string? specificTool, string? runtimeWait, string? runtimePhase)
    {
        var baseAction = specificTool is { Length: > 0 } ? (detail is { Length: > 0 } ? $"{specificTool} · {detail}" : specificTool) : detail is { Length: > 0 } ? detail : runtimePhase ?? GenericToolAction;
        return runtimeWait is null || baseAction.Contains(runtimeWait, StringComparison.OrdinalIgnoreCase) ? baseAction : $"{baseAction} ({runtimeWait})";
    }

    /// <summary>
    /// Returns null for blank values, values equal to the current state and the words "working" or
    /// "running", since these add nothing to the state label.
    /// </summary>
    static string? UsefulPhase(string? value, string state)
    {
        var phase = value?.Trim();
        return string.IsNullOrEmpty(phase) || phase.Equals(state, StringComparison.OrdinalIgnoreCase) || phase.Equals("working", StringComparison.OrdinalIgnoreCase) || phase.Equals("running", StringComparison.OrdinalIgnoreCase) ? null : phase;
    }

    /// <summary>
    /// A 281-character string becomes "…" followed by its last 280 characters.
    /// </summary>
    static string Tail(string value) => value.Length <= 280 ? value : "…" + value[^280..];
    /// <summary>
    /// Unlike Tail, Brief keeps the start of the text and trims it before measuring.
    /// </summary>
    static string Brief(string value) { var normalized = value.Trim(); return normalized.Length <= 280 ? normalized : normalized[..280] + "…"; }
}
