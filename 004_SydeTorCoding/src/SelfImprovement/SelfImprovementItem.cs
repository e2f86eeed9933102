namespace SydeTor.Coding.SelfImprovement;

/// <summary>
/// One entry of the self-improvement backlog: a defect or feature request, found by its
/// fingerprint so repeat reports merge, and how far the cycles have taken it.
/// </summary>
public sealed record SelfImprovementItem
{
    public required string Id { get; init; }

    /// <summary>Identifies the report so a repeat merges into this item.</summary>
    public required string Fingerprint { get; init; }

    /// <summary>Bumped by every change; guards concurrent edits.</summary>
    public long Revision { get; init; }

    public SelfImprovementKind Kind { get; init; }

    public SelfImprovementStage Stage { get; init; }

    public required string Title { get; init; }

    /// <summary>What was observed, in full.</summary>
    public string? Details { get; init; }

    /// <summary>Where the report came from (a user report, a blocked hand-back, a failed turn...).</summary>
    public string? Source { get; init; }

    /// <summary>Conversation the report was made in, when there was one.</summary>
    public string? ConversationId { get; init; }

    /// <summary>Whether the conversation the details were taken from was recorded (<see cref="DetailsConversationId"/>).</summary>
    public bool DetailsSourceRecorded { get; init; }

    /// <summary>The conversation the details were taken from; null when they came from none.</summary>
    public string? DetailsConversationId { get; init; }

    /// <summary>
    /// An item saved before details sources were recorded still has one source when it was reported once: the
    /// conversation it was made in.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasUnambiguousLegacySource => !DetailsSourceRecorded && Occurrences <= 1;

    /// <summary>Session the last cycle worked in.</summary>
    public string? SessionId { get; init; }

    /// <summary>Evidence the last cycle left (check output, verification summary).</summary>
    public string? Evidence { get; init; }

    /// <summary>The operator's or the cycle's latest note.</summary>
    public string? Note { get; init; }

    /// <summary>Branch and commit of the verified fix.</summary>
    public string? Branch { get; init; }

    public string? Commit { get; init; }

    /// <summary>The worktree the verified fix was left in, until it is merged.</summary>
    public string? WorktreePath { get; init; }

    /// <summary>How many cycles worked on it.</summary>
    public int Attempts { get; init; }

    /// <summary>How many times it was reported.</summary>
    public int Occurrences { get; init; } = 1;

    public DateTime CreatedUtc { get; init; }

    public DateTime LastSeenUtc { get; init; }

    public DateTime? LastAttemptUtc { get; init; }

    /// <summary>The stopped goal this item repairs, when a goal's failure filed it.</summary>
    public Goals.GoalRepairLink? GoalRepair { get; init; }

    /// <summary>The worker that holds the item while a cycle works on it.</summary>
    public string? Owner { get; init; }

    /// <summary>The last automatic installation of this item's fix that failed.</summary>
    public SelfImprovementActivationFailure? ActivationFailure { get; init; }
}

/// <summary>An automatic installation of a verified fix that failed, after which the previous app was restored.</summary>
/// <param name="AttemptId">The installation attempt.</param>
/// <param name="Commit">The commit it installed.</param>
/// <param name="ExitCode">The build's exit code.</param>
/// <param name="FailurePhase">The phase it failed in.</param>
/// <param name="FinishedUtc">When it ended.</param>
/// <param name="Message">What happened, for the next repair.</param>
public sealed record SelfImprovementActivationFailure(string AttemptId, string Commit, int ExitCode, string FailurePhase,
    DateTime FinishedUtc, string Message);

/// <summary>Self-improvement settings (Coding:SelfImprovement).</summary>
public sealed class SelfImprovementOptions
{
    /// <summary>Whether cycles run at all.</summary>
    public bool Enabled { get; set; }

    /// <summary>The source checkout cycles work in; null discovers it.</summary>
    public string? RepositoryRoot { get; set; }

    /// <summary>Build and test commands a fix must pass; empty discovers them.</summary>
    public List<Routing.CodingAcceptanceCommand> Checks { get; set; } = [];

    /// <summary>Lane and model a cycle runs on; null follows the defaults.</summary>
    public string? Lane { get; set; }

    public string? Model { get; set; }

    public bool AllowNativeLanes { get; set; }

    /// <summary>Fast-forward a verified fix into the checkout instead of leaving its branch for review.</summary>
    public bool MergeVerifiedFixes { get; set; }

    /// <summary>Keep the worktree of a failed cycle for inspection.</summary>
    public bool KeepFailedWorktrees { get; set; }

    /// <summary>Cycles an item may take before it needs a person.</summary>
    public int MaxAttemptsPerItem { get; set; } = 3;

    /// <summary>How long the person must be away before a cycle starts.</summary>
    public TimeSpan UserIdleAfter { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>Stop a running cycle when the person comes back.</summary>
    public bool StopWhenUserReturns { get; set; } = true;

    /// <summary>Run cycles while a debugger is attached.</summary>
    public bool AllowUnderDebugger { get; set; }

    /// <summary>Apply repairs of installed goals without asking.</summary>
    public bool AutoApplyGoalRepairs { get; set; }

    /// <summary>File the harness defects that stop goals.</summary>
    public bool CaptureDefects { get; set; } = true;

    /// <summary>File the harness features that goals are found to need.</summary>
    public bool CaptureFeatureRequests { get; set; } = true;
}

/// <summary>What one cycle is given besides its item: the checkout, the settings, and a callback for its session.</summary>
public sealed record SelfImprovementCycleContext(
    string RepositoryRoot,
    SelfImprovementOptions Options,
    Action<string>? SessionStarted = null);

/// <summary>How a cycle ended, what it found, and where the fix is.</summary>
public sealed record SelfImprovementCycleResult(
    SelfImprovementCycleOutcome Outcome,
    string Summary,
    string? Evidence = null,
    string? Branch = null,
    string? Commit = null,
    string? WorktreePath = null,
    string? SessionId = null,
    bool Merged = false)
{
    /// <summary>The cycle could not verify anything (no checks, no worktree...), and why.</summary>
    public static SelfImprovementCycleResult Unverifiable(string summary, string? sessionId = null) =>
        new(SelfImprovementCycleOutcome.Unverifiable, summary, SessionId: sessionId);

    /// <summary>The cycle was stopped before it finished.</summary>
    public static SelfImprovementCycleResult Cancelled(string summary, string? sessionId = null) =>
        new(SelfImprovementCycleOutcome.Cancelled, summary, SessionId: sessionId);
}
