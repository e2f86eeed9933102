using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>What one ledger entry records.</summary>
public enum CodingGoalLedgerKind
{
    /// <summary>Something published or sent outside the machine.</summary>
    Delivery,
    /// <summary>Files changed.</summary>
    Edit,
    /// <summary>A command, build or test ran.</summary>
    Test,
    /// <summary>The goal's answer.</summary>
    Response,
    /// <summary>Something read.</summary>
    Observation,
    /// <summary>A call that failed.</summary>
    Failed,
    /// <summary>A call of an earlier attempt whose outcome is not known.</summary>
    Uncertain,
}

/// <summary>A link that an entry's result named.</summary>
/// <param name="Label">What to show.</param>
/// <param name="Url">Where it points.</param>
public sealed record CodingGoalLedgerLink(string Label, string Url);

/// <summary>One step of a goal's work, as its owner reads it.</summary>
/// <param name="Key">Unique within the goal: attempt and call id.</param>
/// <param name="Attempt">The attempt that took the step.</param>
/// <param name="AtUtc">When it happened.</param>
/// <param name="Kind">What it was.</param>
/// <param name="Title">The tool, or what it stands for.</param>
/// <param name="Summary">The first line of its result.</param>
/// <param name="HostVerified">Whether the host itself saw it complete.</param>
/// <param name="Links">Links its result named.</param>
/// <param name="Files">Files it changed.</param>
public sealed record CodingGoalLedgerEntry(
    string Key,
    int Attempt,
    DateTimeOffset AtUtc,
    CodingGoalLedgerKind Kind,
    string Title,
    string? Summary,
    bool HostVerified,
    IReadOnlyList<CodingGoalLedgerLink> Links,
    IReadOnlyList<string> Files);

/// <summary>One page of a goal's ledger.</summary>
/// <param name="GoalId">The goal.</param>
/// <param name="Entries">The entries, newest first.</param>
/// <param name="Total">How many entries the ledger holds.</param>
/// <param name="Offset">How many newer entries come before this page.</param>
/// <param name="HasMore">Whether older entries follow.</param>
/// <param name="RepositoryRoot">The repository the goal works in, that relative files resolve against.</param>
public sealed record CodingGoalLedgerPage(
    Guid GoalId,
    IReadOnlyList<CodingGoalLedgerEntry> Entries,
    int Total,
    int Offset,
    bool HasMore,
    string? RepositoryRoot);

/// <summary>Pages a goal's ledger.</summary>
public static class CodingGoalLedger
{
    /// <summary>The page of <paramref name="entries"/> after <paramref name="offset"/>, at most <paramref name="take"/> (1 to 500) long.</summary>
    public static CodingGoalLedgerPage Page(ContinualObjectiveSnapshot goal, IReadOnlyList<CodingGoalLedgerEntry> entries, int offset,
        int take, string? repositoryRoot)
    {
        offset = Math.Clamp(offset, 0, entries.Count);
        take = Math.Clamp(take, 1, 500);
        var page = entries.Skip(offset).Take(take).ToArray();
        return new CodingGoalLedgerPage(goal.Id, page, entries.Count, offset, offset + page.Length < entries.Count, repositoryRoot);
    }
}
