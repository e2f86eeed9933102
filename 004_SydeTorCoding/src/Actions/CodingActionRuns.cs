namespace SydeTor.Coding.Actions;

/// <summary>Where a run of an action stands.</summary>
public enum CodingActionRunStatus
{
    Running,
    Succeeded,
    Failed,
    Cancelled,
    /// <summary>A project action whose current content the person has not approved.</summary>
    NeedsApproval,
    NeedsInput,
    Blocked,
}

/// <summary>One run of an action: what the caller asks to run, where, for which session and on which route.</summary>
public sealed record CodingActionRunRequest
{
    public required string ActionId { get; init; }

    public CodingActionScope? Scope { get; init; }

    public string? RepositoryRoot { get; init; }

    /// <summary>The folder commands run in; the repository root when null.</summary>
    public string? WorkingRoot { get; init; }

    public string? SessionId { get; init; }

    public string? SessionLane { get; init; }

    public string? SessionModel { get; init; }

    /// <summary>Values for <c>{name}</c> placeholders in command arguments and prompts, and the script's Arguments.</summary>
    public IReadOnlyDictionary<string, string>? Arguments { get; init; }

    /// <summary>Runs a project action without the approval of its content.</summary>
    public bool BypassRepoApproval { get; init; }
}

/// <summary>A run as it stands: its action, session, status, output so far and, when it ended, its summary or error.</summary>
public sealed record CodingActionRunProgress(
    string RunId,
    string ActionId,
    string ActionName,
    string? SessionId,
    CodingActionRunStatus Status,
    DateTimeOffset StartedUtc)
{
    public string Output { get; init; } = "";

    public string? Summary { get; init; }

    public string? Error { get; init; }

    public DateTime? FinishedUtc { get; init; }

    /// <summary>Where the action is kept.</summary>
    public CodingActionScope Scope { get; init; }

    /// <summary>The repository the run was asked for, which a project action is read from and approved in.</summary>
    public string? RepositoryRoot { get; init; }

    /// <summary>How many model calls the run made.</summary>
    public int LlmCalls { get; init; }

    /// <summary>The step running now, while the run is active.</summary>
    public string? StepLabel { get; init; }

    /// <summary>The content hash to approve, when the run waits for approval of a project action.</summary>
    public string? ApprovalSha256 { get; init; }

    /// <summary>The values the run needs before it can start, when it waits for input.</summary>
    public IReadOnlyList<CodingActionParameter>? MissingParameters { get; init; }

    public bool IsActive => Status == CodingActionRunStatus.Running;
}

/// <summary>How a run ended: its status, a sentence, its output and error, and how long it took.</summary>
public sealed record CodingActionRunResult(string RunId, CodingActionRunStatus Status, string Message, string? Output, string? Error, TimeSpan Elapsed);

/// <summary>What a built-in handler did: whether it succeeded, a sentence, its output and error.</summary>
public sealed record CodingActionBuiltInResult(bool Succeeded, string Message, string? Output, string? Error);

/// <summary>The host's built-in actions; null when the handler does not know the action's handler name.</summary>
public interface ICodingActionBuiltInHandler
{
    Task<CodingActionBuiltInResult?> TryExecuteAsync(CodingActionDefinition action, CodingActionRunRequest request, CancellationToken ct = default);
}
