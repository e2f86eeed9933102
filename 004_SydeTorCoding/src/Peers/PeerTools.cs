/*
 * Builds the tools that hand work to paired devices: discovery and delegation go through the
 * coordinator, while reading, waiting on and cancelling work go straight to the work bridge. The
 * captured allowed and scopeId delegates are invoked inside each call, not when Create runs, so
 * one descriptor list follows whichever turn calls it. Every read of a single piece of work passes
 * through Owned, which checks the work's scope after fetching it.
 */
using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Peers;

/// <summary>
/// The peer work tools: <c>peers.list</c>, <c>peers.delegate</c>, <c>peers.work</c>, <c>peers.wait</c>
/// and <c>peers.cancel</c>. Each call first asks <c>allowed</c> whether the current turn may use peers,
/// and work is stamped with, and listed by, the conversation's scope id.
/// </summary>
public static class PeerTools
{
    /// <summary>peers.list: what the paired devices offer, optionally filtered.</summary>
    public sealed record ListInput(string? Platform = null, string? Architecture = null, string? Provider = null, string? Model = null, bool LocalInference = false, bool Gpu = false);

    /// <summary>peers.delegate: a complete piece of work and what its peer needs.</summary>
    public sealed record DelegateInput(
        string Goal,
        string? SuccessCriteria = null,
        IReadOnlyList<string>? ExpectedArtifacts = null,
        string? SourceRevision = null,
        string? SourceInstructions = null,
        string? Constraints = null,
        string ExecutionMode = "headless",
        string? PeerId = null,
        string? Platform = null,
        string? Architecture = null,
        long? MinMemoryBytes = null,
        bool Gpu = false,
        long? MinGpuMemoryBytes = null,
        bool LocalInference = false,
        string? Provider = null,
        string? Model = null,
        string? JobId = null);

    /// <summary>peers.work: one piece of work, or all of this conversation's when no id is given.</summary>
    public sealed record WorkInput(string? WorkId = null);

    /// <summary>peers.wait: the work once it moves past <see cref="Since"/>.</summary>
    public sealed record WaitInput(string WorkId, long Since = 0, int TimeoutSeconds = 30);

    /// <summary>peers.cancel: asks the peer to stop the work.</summary>
    public sealed record CancelInput(string WorkId);

    /// <summary>The tools.</summary>
    public static IReadOnlyList<ToolDescriptor> Create(PeerCoordinator coordinator, IPeerWorkBridge bridge, Func<bool> allowed, Func<string?> scopeId)
    {
        // Throws before any coordinator or bridge call, so a refused turn fails without network
        // traffic.
        void Gate()
        {
            if (!allowed()) throw new InvalidOperationException("Peer tools are only for work the person asked to spread across their devices in this conversation.");
        }

        // Gates, fetches the work, then compares scopes. Work with a null ScopeId passes for any
        // conversation; with scope "a", work stamped "b" throws while work stamped "a" or null is
        // returned.
        async Task<PeerWork> Owned(string workId, Func<Task<PeerWork>> read)
        {
            Gate();
            var work = await read().ConfigureAwait(false);
            return work.ScopeId is null || work.ScopeId == scopeId()
                ? work
                : throw new InvalidOperationException($"Work {workId} belongs to another conversation.");
        }

        return
        [
            ToolDescriptor.Create<ListInput, IReadOnlyList<PeerCandidate>>("peers.list", "peers",
                "List paired computers that match optional requirements, least busy first, with OS, architecture, CPU, RAM, GPUs, providers, models and jobs.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.Network,
                async (input, ct) =>
                {
                    // The gate comes before discovery, so a refused turn never contacts peers.
                    Gate();
                    // Discovery requirements carry no memory, peer id, job or processor minimums,
                    // and the mode is fixed to headless; candidates with a Reason are dropped
                    // here, so only matching peers are returned, in the coordinator's order.
                    return (await coordinator.DiscoverAsync(new PeerRequirements(input.Platform, input.Architecture, null, null, input.Gpu, input.Provider, input.Model, input.LocalInference, null, null, "headless", null), ct).ConfigureAwait(false))
                        .Where(c => c.Matches).ToArray();
                },
                ["peers", "swarm", "devices"], idempotent: true),
            ToolDescriptor.Create<DelegateInput, PeerWorkHandle>("peers.delegate", "peers",
                "Hand a complete piece of work to the least busy paired computer that meets the requirements (or an exact peer id). executionMode is headless, persistent, visible or job.",
                ToolCostClass.Delegated, ToolSideEffect.External,
                (input, ct) =>
                {
                    Gate();
                    // A blank or whitespace goal is rejected after the gate and before the
                    // coordinator sees the request.
                    if (string.IsNullOrWhiteSpace(input.Goal)) throw new ArgumentException("A goal is required.");
                    // PeerId goes both into the requirements and, below, into the assignment's
                    // DeviceId ("" when absent); the execution mode travels only in the
                    // requirements, and MinLogicalProcessors is left unset.
                    var requirements = new PeerRequirements(input.Platform, input.Architecture, input.MinMemoryBytes, input.MinGpuMemoryBytes, input.Gpu,
                        input.Provider, input.Model, input.LocalInference, input.PeerId, input.JobId, input.ExecutionMode, null);
                    // Not awaited: the coordinator's task is returned as is. The scope id is read
                    // at call time and stamped on the assignment, which is what peers.work later
                    // filters on.
                    return coordinator.DelegateAsync(requirements, new PeerAssignment
                    {
                        DeviceId = input.PeerId ?? "",
                        Goal = input.Goal,
                        Provider = input.Provider,
                        Model = input.Model,
                        JobId = input.JobId,
                        SourceRevision = input.SourceRevision,
                        SourceInstructions = input.SourceInstructions,
                        Constraints = input.Constraints,
                        SuccessCriteria = input.SuccessCriteria,
                        ExpectedArtifacts = input.ExpectedArtifacts ?? [],
                        ScopeId = scopeId(),
                    }, ct);
                },
                ["peers", "delegate", "swarm"]),
            ToolDescriptor.Create<WorkInput, IReadOnlyList<PeerWork>>("peers.work", "peers",
                "Show delegated work: one piece by id, or all of this conversation's.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.Network,
                async (input, ct) =>
                {
                    // A null or empty id skips this branch, so "" lists the conversation's work
                    // instead of reading one piece.
                    if (input.WorkId is { Length: > 0 } id) return [await Owned(id, () => bridge.WorkAsync(id, ct)).ConfigureAwait(false)];
                    Gate();
                    // The scope is read once for the whole filter. When it is null, only work with
                    // a null ScopeId is kept.
                    var scope = scopeId();
                    // The bridge returns all work, and the scope filter is applied locally.
                    return (await bridge.ListWorkAsync(ct).ConfigureAwait(false)).Where(w => w.ScopeId == scope).ToArray();
                },
                ["peers", "work", "status"], idempotent: true),
            ToolDescriptor.Create<WaitInput, PeerWork>("peers.wait", "peers",
                "Wait up to timeoutSeconds (at most 50) for delegated work to change after sequence since.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.Network,
                (input, ct) => Owned(input.WorkId, () => bridge.WaitAsync(input.WorkId, input.Since, input.TimeoutSeconds, ct)),
                ["peers", "wait"], idempotent: true),
            ToolDescriptor.Create<CancelInput, PeerWork>("peers.cancel", "peers",
                "Ask the peer to stop delegated work; inspect the returned state before reassigning it.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.External,
                async (input, ct) =>
                {
                    // Ownership is checked with a fresh read before cancelling; that result is
                    // discarded, and work from another conversation throws here, so no cancel is
                    // sent for it.
                    await Owned(input.WorkId, () => bridge.WorkAsync(input.WorkId, ct)).ConfigureAwait(false);
                    // Returns the state the bridge reports after the cancel request, not the
                    // earlier read.
                    return await bridge.CancelAsync(input.WorkId, ct).ConfigureAwait(false);
                },
                ["peers", "cancel", "stop"]),
        ];
    }
}
