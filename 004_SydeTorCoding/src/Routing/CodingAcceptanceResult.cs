namespace SydeTor.Coding.Routing;

/// <summary>What a verifier is asked to check: the turn's workspace and its conversation.</summary>
public sealed record CodingAcceptanceContext
{
    /// <summary>Conversation whose turn claimed completion.</summary>
    public required string ConversationId { get; init; }

    /// <summary>Resolved workspace; its root is where the commands run.</summary>
    public required CodingWorkspace Workspace { get; init; }
}

/// <summary>The outcome of one acceptance command.</summary>
public sealed record CodingAcceptanceCheck
{
    public required string Name { get; init; }

    /// <summary>True when the exit code matched and any required output was present.</summary>
    public bool Passed { get; init; }

    /// <summary>Exit code, or null when the process never exited on its own.</summary>
    public int? ExitCode { get; init; }

    public bool TimedOut { get; init; }

    /// <summary>Tail of the command's output, kept as evidence.</summary>
    public string Evidence { get; init; } = "";

    /// <summary>What the test report proved, when the command is a test run; null for a plain command check.</summary>
    public CodingTestEvidence? TestEvidence { get; init; }
}

/// <summary>The acceptance verdict for one turn: a status, a one-line summary and each check.</summary>
public sealed record CodingAcceptanceResult(
    CodingAcceptanceStatus Status,
    string Summary,
    IReadOnlyList<CodingAcceptanceCheck> Checks)
{
    /// <summary>A verdict that makes no claim, with the reason why.</summary>
    public static CodingAcceptanceResult Unverified(string summary) =>
        new(CodingAcceptanceStatus.Unverified, summary, []);
}
