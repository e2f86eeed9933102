namespace SydeTor.Coding.SelfImprovement;

/// <summary>
/// Decides when self-improvement may work: only after the person has been away for
/// <see cref="SelfImprovementOptions.UserIdleAfter"/> and while no registered source reports work in progress.
/// </summary>
public sealed class SelfImprovementIdleGate(Func<SelfImprovementOptions> options, TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly List<ISelfImprovementActivitySource> _sources = [];
    private long _lastActivityTicks = (time ?? TimeProvider.System).GetUtcNow().UtcTicks;

    /// <summary>Raised when the person is active again.</summary>
    public event Action? UserActive;

    /// <summary>Adds a source whose busy reasons hold the worker back.</summary>
    public void AddSource(ISelfImprovementActivitySource source)
    {
        lock (_sources) _sources.Add(source);
    }

    /// <summary>Records that the person did something just now.</summary>
    public void ReportUserActivity()
    {
        Interlocked.Exchange(ref _lastActivityTicks, _time.GetUtcNow().UtcTicks);
        UserActive?.Invoke();
    }

    /// <summary>Whether the person is away long enough and nothing else is working.</summary>
    public bool IsIdle => WaitingReasons().Count == 0;

    /// <summary>Why the worker must wait now; empty when it may work.</summary>
    internal IReadOnlyList<string> WaitingReasons()
    {
        var reasons = new List<string>();
        var away = _time.GetUtcNow() - new DateTimeOffset(Interlocked.Read(ref _lastActivityTicks), TimeSpan.Zero);
        var idleAfter = options().UserIdleAfter;
        if (away < idleAfter)
            reasons.Add($"Waiting until you have been away for {idleAfter.TotalMinutes:0} minutes.");
        ISelfImprovementActivitySource[] sources;
        lock (_sources) sources = [.. _sources];
        foreach (var source in sources)
            reasons.AddRange(source.BusyReasons());
        return reasons;
    }
}
