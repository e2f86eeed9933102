namespace SydeTor.Coding.Goals;

/// <summary>What a goal has done, read from its receipts, newest first.</summary>
public interface ICodingGoalLedger
{
    /// <summary>Up to <paramref name="take"/> entries after <paramref name="offset"/>; <c>null</c> for an unknown goal.</summary>
    Task<CodingGoalLedgerPage?> ReadAsync(Guid goalId, int offset = 0, int take = 50, bool includeObservations = false,
        CancellationToken ct = default);
}
