/*
 * Acquires a ScheduledRunnerLease for a repository root and session id, asynchronously and
 * cancellably.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Coding.Projects;

namespace MileVan.Hosting.Scheduling;

public interface IScheduledRunWorkspaces
{
    Task<ScheduledRunnerLease> AcquireAsync(string repositoryRoot, string sessionId, CancellationToken ct);
}
