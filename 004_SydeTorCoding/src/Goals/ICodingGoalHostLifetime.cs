namespace SydeTor.Coding.Goals;

/// <summary>The lifetime of the host that starts coding goals: whether it owns its profile, and its exit once shutdown began.</summary>
public interface ICodingGoalHostLifetime
{
    /// <summary>The recorded exit once shutdown has begun; <c>null</c> while the host runs.</summary>
    CodingGoalHostExit? Stopping { get; }

    /// <summary>Whether this host may start goal work in its profile now.</summary>
    bool OwnsProfile { get; }
}
