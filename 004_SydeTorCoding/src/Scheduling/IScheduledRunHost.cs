using System.Runtime.CompilerServices;

namespace SydeTor.Coding.Scheduling;

/// <summary>
/// The coder's answer to "may this scheduled start enqueue a robot run".
///
/// A host capability, NOT a scheduling-domain certainty: the queue may only call
/// <see cref="StartRunAsync"/>, and this host checks the coder's own tables (operator
/// control beats the schedule; a live busy mission or a non-empty queue refuses the fire --
/// the singleton slot and queue stay sacred; a delegation with no stored definition refuses;
/// an admitted fire enqueues a SOURCED Queued mission carrying its schedule lineage). A
/// refusal never cancels the occurrence: declined, skipped with a reason, or deferred by
/// quiet hours, each reported loudly through the Scheduling observability family.
/// </summary>
public interface IScheduledRunHost
{
    /// <summary>
    /// The only entry point for the queue. Per the summary, a refusal is reported but never cancels
    /// the occurrence.
    /// </summary>
    Task<ScheduledRunHandle> StartRunAsync(ScheduledRunRequest request, CancellationToken ct);
}
