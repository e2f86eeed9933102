/*
 * Tests the goal host's shutdown record and the quiescence check used before transferring goals
 * between profiles. The lifetime test binds profile ownership, then calls shutdown twice. The
 * quiescence test builds evidence about stopped host processes and verifies it against a source
 * and a destination profile.
 */
using MileVan.Hosting;
using MileVan.Hosting.Goals;
using MileVan.Tests.Hosting;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Goals;

namespace MileVan.Tests.Goals;

public sealed class GoalHostExitTests
{
    [Fact]
    public void Shutdown_records_this_process_and_profile_once_and_ends_profile_ownership()
    {
        using var profile = new TempProfile();
        var lifetime = new CodingGoalHostLifetime(profile.Paths);
        // Ownership is bound through a delegate that reports true.
        lifetime.BindProfileOwnership(() => true);
        Assert.True(lifetime.OwnsProfile);

        lifetime.BeginShutdown();
        var exit = lifetime.Stopping!;
        // A second BeginShutdown keeps the first stop record rather than replacing it.
        lifetime.BeginShutdown();

        Assert.Same(exit, lifetime.Stopping);
        Assert.False(lifetime.OwnsProfile);
        Assert.Equal(Environment.ProcessId, exit.Process.ProcessId);
        // The profile identity is the digest of the root directory with a directory separator
        // appended.
        Assert.Equal(CodingGoalTransferPolicy.ProfileDigest(profile.Paths.RootDirectory + Path.DirectorySeparatorChar), exit.ProfileIdentity);
    }

    [Fact]
    public void Quiescence_holds_only_when_every_listed_instance_is_gone_and_refuses_stale_evidence()
    {
        using var source = new TempProfile();
        using var destination = new TempProfile();
        var self = ExactProcessIdentityInspector.CaptureCurrent()!;
        // An identity with process id int.MaxValue that started an hour ago, so no running process
        // should match it.
        var gone = new ExactProcessIdentity(int.MaxValue, DateTime.UtcNow.AddHours(-1), self.ExecutablePath);
        var absentExe = Path.Combine(source.Paths.RootDirectory, "no-such-host");
        // Builds evidence at the given time. The source lists one executable and one stopped
        // process, and the destination lists an absent executable and no processes.
        GoalTransferQuiescenceEvidence Evidence(ExactProcessIdentity stopped, string exe, DateTimeOffset at) => new(1, at,
            new GoalTransferStoppedHost(source.Paths.RootDirectory, [exe], [stopped]),
            new GoalTransferStoppedHost(destination.Paths.RootDirectory, [absentExe], []),
            [], "no owned work");

        Assert.True(GoalTransferQuiescence.Verify(Evidence(gone with { ExecutablePath = absentExe }, absentExe, DateTimeOffset.UtcNow),
            source.Paths.RootDirectory, destination.Paths.RootDirectory));
        // The current process is alive, so evidence naming it as stopped fails verification.
        Assert.False(GoalTransferQuiescence.Verify(Evidence(self, self.ExecutablePath, DateTimeOffset.UtcNow),
            source.Paths.RootDirectory, destination.Paths.RootDirectory));
        // Evidence dated an hour ago is rejected with an exception rather than a false result.
        Assert.Throws<InvalidOperationException>(() => GoalTransferQuiescence.Verify(
            Evidence(gone with { ExecutablePath = absentExe }, absentExe, DateTimeOffset.UtcNow.AddHours(-1)),
            source.Paths.RootDirectory, destination.Paths.RootDirectory));
    }
}
