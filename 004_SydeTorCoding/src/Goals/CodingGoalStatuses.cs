namespace SydeTor.Coding.Goals;

/// <summary>The states of a goal's transfer ownership, as saved in its payload.</summary>
public static class CodingGoalStatuses
{
    /// <summary>Staged in the destination; no worker may claim it.</summary>
    public const string TransferStaged = "Staged";

    /// <summary>The destination refused the transfer.</summary>
    public const string TransferRejected = "Rejected";

    /// <summary>The destination took the transfer; it awaits activation.</summary>
    public const string TransferCommitted = "Committed";
}
