/*
 * Records, at most once, the identity of this process when shutdown begins, and reports profile
 * ownership only while no such record exists. Only the first ownership delegate bound is kept, and
 * later calls are ignored. The first exit record stored wins; it holds a new id, a digest of the
 * data root and the UTC time.
 */
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Goals;
using System;
using System.Threading;

namespace MileVan.Hosting.Goals;

/// <summary>Exact process-identity lifetime owned by a coding-goal starter.</summary>
public sealed class CodingGoalHostLifetime : ICodingGoalHostLifetime
{
    private readonly MileVanDataPaths _paths;
    private CodingGoalHostExit? _stopping;
    private Func<bool>? _ownsProfile;

    public CodingGoalHostLifetime(MileVanDataPaths paths) => _paths = paths;

    public CodingGoalHostExit? Stopping => Volatile.Read(ref _stopping);
    /// <summary>
    /// False when no delegate is bound, and false from the moment a shutdown record exists,
    /// whatever the delegate returns.
    /// </summary>
    public bool OwnsProfile => Stopping is null && Volatile.Read(ref _ownsProfile)?.Invoke() == true;

    public void BindProfileOwnership(Func<bool> ownsProfile) =>
        Interlocked.CompareExchange(ref _ownsProfile, ownsProfile, null);

    public void BeginShutdown()
    {
        var identity = ExactProcessIdentityInspector.CaptureCurrent();
        // Nothing is stored when the identity cannot be captured, so a later call can try again.
        if (identity is null) return;
        Interlocked.CompareExchange(
            ref _stopping,
            new CodingGoalHostExit(
                Guid.NewGuid().ToString("N"), CodingGoalTransferPolicy.ProfileDigest(_paths.RootDirectory), identity,
                DateTimeOffset.UtcNow),
            null);
    }
}
