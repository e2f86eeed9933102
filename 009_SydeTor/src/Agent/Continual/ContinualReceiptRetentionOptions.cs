namespace SydeTor.Agent.Continual;

/// <summary>
/// Which goal receipts count as settled enough to compact, and how much of each compacted text is kept
/// as an excerpt.
/// </summary>
public sealed class ContinualReceiptRetentionOptions
{
    /// <summary>How long after its attempt closed a receipt keeps its full texts.</summary>
    public TimeSpan ClosedAttemptAge { get; set; } = TimeSpan.FromDays(7);

    /// <summary>How long after the goal finished its receipts keep their full texts.</summary>
    public TimeSpan TerminalGoalAge { get; set; } = TimeSpan.FromDays(30);

    /// <summary>Texts of at most this many characters are never compacted.</summary>
    public int MinimumTextLength { get; set; } = 4096;

    /// <summary>The bytes of each compacted text kept as its excerpt.</summary>
    public int ExcerptBytes { get; set; } = 1024;

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> for a value that cannot mean what it says.</summary>
    public void Validate()
    {
        if (ClosedAttemptAge < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ClosedAttemptAge));
        if (TerminalGoalAge < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(TerminalGoalAge));
        if (MinimumTextLength < 0) throw new ArgumentOutOfRangeException(nameof(MinimumTextLength));
        // An excerpt longer than the shortest compactable text would keep more than it releases.
        if (ExcerptBytes < 0 || ExcerptBytes > MinimumTextLength) throw new ArgumentOutOfRangeException(nameof(ExcerptBytes));
    }
}
