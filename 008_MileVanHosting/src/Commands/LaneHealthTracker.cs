using System.Collections.Concurrent;

namespace MileVan.Commands;

/// <summary>
/// Which lanes failed lately: a lane reported as failing counts as unavailable in its scope until
/// <see cref="Cooldown"/> has passed or it is reported healthy again.
/// </summary>
public sealed class LaneHealthTracker(TimeProvider? time = null)
{
    /// <summary>How long a reported failure keeps a lane unavailable.</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(2);

    readonly TimeProvider _time = time ?? TimeProvider.System;
    readonly ConcurrentDictionary<(string Scope, string Key), (string Reason, DateTimeOffset Until)> _failures = new();

    /// <summary>Records a lane's outcome in <paramref name="scope"/>: a failure reason marks it unavailable, null clears it.</summary>
    public void Report(string key, string? failure, string? scope = null)
    {
        if (failure is null) _failures.TryRemove((scope ?? "", key.ToLowerInvariant()), out _);
        else _failures[(scope ?? "", key.ToLowerInvariant())] = (failure, _time.GetUtcNow() + Cooldown);
    }

    /// <summary>Whether the lane filed under <paramref name="key"/> failed within the cooldown, with the failure's reason.</summary>
    public bool IsUnavailable(string key, out string? reason, string? scope = null)
    {
        reason = null;
        if (!_failures.TryGetValue((scope ?? "", key.ToLowerInvariant()), out var failure)) return false;
        if (failure.Until <= _time.GetUtcNow()) { _failures.TryRemove(new((scope ?? "", key.ToLowerInvariant()), failure)); return false; }
        reason = failure.Reason;
        return true;
    }
}
