/*
 * Checks that a goal transfer between two hosts may go ahead: the evidence must be current,
 * bounded and bound to the expected source and destination profiles, and the live system must show
 * nothing still running. Verify first checks the evidence's limits and calls ValidateHost for each
 * side. It then inspects every recorded process identity and finally scans running processes by
 * executable name. Malformed evidence throws InvalidOperationException, while a process that is
 * still live makes Verify return false.
 */
using System.Diagnostics;
using SydeTor.Abstractions.Processes;

namespace MileVan.Hosting.Goals;

public sealed record GoalTransferStoppedHost(
    string ProfileRoot,
    IReadOnlyList<string> ExecutablePaths,
    IReadOnlyList<ExactProcessIdentity> StoppedInstances);

public sealed record GoalTransferQuiescenceEvidence(
    int SchemaVersion,
    DateTimeOffset CheckedAtUtc,
    GoalTransferStoppedHost Source,
    GoalTransferStoppedHost Destination,
    IReadOnlyList<ExactProcessIdentity> OwnedProcesses,
    string OwnedWorkEvidence);

public static class GoalTransferQuiescence
{
    public static bool Verify(GoalTransferQuiescenceEvidence evidence,string sourceProfile,
        string destinationProfile,DateTimeOffset? now=null)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(evidence.Source);
        ArgumentNullException.ThrowIfNull(evidence.Destination);
        ArgumentNullException.ThrowIfNull(evidence.OwnedProcesses);
        var at=now??DateTimeOffset.UtcNow;
        // The check time must lie within one minute ahead of and thirty minutes before the
        // reference time; with at = 12:00, values from 11:30 to 12:01 are accepted.
        if(evidence.SchemaVersion!=1||
            evidence.CheckedAtUtc>at.AddMinutes(1)||evidence.CheckedAtUtc<at.AddMinutes(-30)||
            string.IsNullOrWhiteSpace(evidence.OwnedWorkEvidence)||
            evidence.OwnedWorkEvidence.Length>4000||evidence.OwnedProcesses.Count>512)
        {
            throw new InvalidOperationException("Current bounded host-exit and owned-work evidence is required.");
        }
        ValidateHost(evidence.Source,sourceProfile);
        ValidateHost(evidence.Destination,destinationProfile);
        // Stopped instances from both hosts and the owned processes are checked together, and each
        // one needs a positive PID, a start time and a fully qualified executable path.
        foreach(var identity in evidence.Source.StoppedInstances.Concat(evidence.Destination.StoppedInstances)
            .Concat(evidence.OwnedProcesses))
        {
            if(identity.ProcessId<=0||identity.StartedAtUtc==default||
                !Path.IsPathFullyQualified(identity.ExecutablePath))
            {
                throw new InvalidOperationException("Every stopped process needs its exact PID, start time and executable identity.");
            }
            // Only the Absent and Reused inspection states pass; any other state returns false
            // instead of throwing.
            using var inspection=ExactProcessIdentityInspector.InspectInstance(identity.Instance);
            if(inspection.State is not (ExactProcessInspectionState.Absent or
                ExactProcessInspectionState.Reused))
            {
                return false;
            }
        }
        // The ordinal Distinct means a path listed by both hosts is scanned once.
        foreach(var path in evidence.Source.ExecutablePaths.Concat(evidence.Destination.ExecutablePaths).Distinct(StringComparer.Ordinal))
        {
            // Both name forms are searched, so for "C:\x\app.exe" the lookups are "app.exe" and
            // "app"; Distinct stops a path without an extension from being searched twice.
            foreach(var name in new[]{Path.GetFileName(path),Path.GetFileNameWithoutExtension(path)}.Distinct(StringComparer.Ordinal))
            {
                foreach(var candidate in Process.GetProcessesByName(name))
                {
                    // Every Process returned by the lookup is disposed, even one that is skipped.
                    using(candidate)
                    {
                        if(candidate.HasExited) continue;
                        var current=ExactProcessIdentityInspector.Capture(candidate);
                        // A live process whose identity can't be captured counts as still running,
                        // while a same-named process is accepted only if its resolved physical
                        // path differs from the listed executable.
                        if(current is null||PhysicalPathIdentity.Resolve(current.ExecutablePath)==PhysicalPathIdentity.Resolve(path))
                        {
                            return false;
                        }
                    }
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Rejects a host whose profile root doesn't resolve to the expected profile, or that lists 0
    /// or more than 16 executables, more than 64 stopped instances, a path that isn't fully
    /// qualified, or an instance whose executable matches none of the listed paths.
    /// </summary>
    private static void ValidateHost(GoalTransferStoppedHost host,string expectedProfile)
    {
        ArgumentNullException.ThrowIfNull(host.ExecutablePaths);
        ArgumentNullException.ThrowIfNull(host.StoppedInstances);
        if(PhysicalPathIdentity.Resolve(host.ProfileRoot)!=PhysicalPathIdentity.Resolve(expectedProfile)||
            host.ExecutablePaths.Count is <1 or >16||host.StoppedInstances.Count>64||
            host.ExecutablePaths.Any(path=>!Path.IsPathFullyQualified(path))||
            host.StoppedInstances.Any(instance=>!host.ExecutablePaths.Any(path=>
                PhysicalPathIdentity.Resolve(path)==PhysicalPathIdentity.Resolve(instance.ExecutablePath))))
        {
            throw new InvalidOperationException("Host-exit evidence must bind the selected profile and its exact executable identities.");
        }
    }
}
