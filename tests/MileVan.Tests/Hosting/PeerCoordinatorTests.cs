/*
 * Tests PeerCoordinator discovery and PeerTools delegation against an in-memory bridge with three
 * peers. They differ in platform, hardware, providers, jobs and current load. Discovery should
 * order the peers by ActiveWork, and filtered discovery should flag which peers match. Delegation
 * should pick a matching peer and stamp the conversation scope on the assignment. The work tools
 * should list and cancel only work that carries the caller's scope.
 */
using SydeTor.Coding.Peers;

namespace MileVan.Tests.Hosting;

public class PeerCoordinatorTests
{
    private sealed class Bridge : IPeerWorkBridge
    {
        /// <summary>
        /// mac has the only GPU, 32L &lt;&lt; 30 = 32 GiB of memory and a load of 2. box is idle,
        /// with a local-inference provider that offers only qwen3. pc has a load of 1 and is the
        /// only peer offering job build.
        /// </summary>
        public readonly Dictionary<string, PeerCapabilities> Peers = new()
        {
            ["mac"] = new() { Platform = "macos", Architecture = "arm64", ActiveWork = 2, Hardware = new() { TotalMemoryBytes = 32L << 30, Gpus = [new() { Name = "M2", UnifiedMemory = true }] } },
            ["box"] = new() { Platform = "linux", Architecture = "x64", ActiveWork = 0, Providers = [new() { ProviderId = "ollama", Available = true, LocalInference = true, Models = ["qwen3"] }] },
            ["pc"] = new() { Platform = "linux", Architecture = "x64", ActiveWork = 1, Jobs = [new() { JobId = "build", Available = true }] },
        };
        public List<PeerAssignment> Assigned { get; } = [];
        public List<PeerWork> Work { get; } = [];
        public Task<IReadOnlyList<PeerIdentity>> ListPeersAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<PeerIdentity>>([.. Peers.Keys.Select(id => new PeerIdentity { DeviceId = id, DisplayName = id })]);
        public Task<PeerCapabilities> CapabilitiesAsync(string deviceId, CancellationToken ct) => Task.FromResult(Peers[deviceId]);
        public Task<PeerWorkHandle> AssignAsync(PeerAssignment assignment, CancellationToken ct)
        {
            Assigned.Add(assignment);
            // Work ids are w plus the number of assignments so far, so the first one gets w1.
            return Task.FromResult(new PeerWorkHandle { WorkId = "w" + Assigned.Count, DeviceId = assignment.DeviceId });
        }
        public Task<IReadOnlyList<PeerWork>> ListWorkAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<PeerWork>>(Work);
        public Task<PeerWork> WorkAsync(string workId, CancellationToken ct) => Task.FromResult(Work.Single(w => w.WorkId == workId));
        /// <summary>
        /// Wait and cancel only return the current record, so this bridge never changes the state
        /// of any work.
        /// </summary>
        public Task<PeerWork> WaitAsync(string workId, long since, int timeoutSeconds, CancellationToken ct) => WorkAsync(workId, ct);
        public Task<PeerWork> CancelAsync(string workId, CancellationToken ct) => WorkAsync(workId, ct);
    }

    [Fact]
    public async Task Work_goes_to_the_least_busy_matching_peer_and_each_conversation_sees_only_its_own()
    {
        var bridge = new Bridge();
        var coordinator = new PeerCoordinator(bridge);
        // Every tool call in this test runs under scope scope-a.
        var tools = PeerTools.Create(coordinator, bridge, () => true, () => "scope-a").ToDictionary(t => t.ToolId);

        // All three peers come back, least busy first: box (0), pc (1), mac (2).
        Assert.Equal(["box", "pc", "mac"], (await coordinator.DiscoverAsync(new(null, null, null, null, false, null, null, false, null, null, "headless", null), default)).Select(c => c.Peer.DeviceId));
        // box and pc are both x64, but only pc offers job build, so it is the only match.
        Assert.Equal(["pc"], (await coordinator.DiscoverAsync(new(null, "x64", null, null, false, null, null, false, null, "build", "job", null), default)).Where(c => c.Matches).Select(c => c.Peer.DeviceId));

        // 16L << 30 is 16 GiB. Only mac has a GPU, and its 32 GiB is enough, so it gets the work
        // despite the highest load.
        var handle = (PeerWorkHandle)(await tools["peers.delegate"].Invoke(new PeerTools.DelegateInput("build it", Gpu: true, MinMemoryBytes: 16L << 30), default))!;
        Assert.Equal(("mac", "scope-a"), (handle.DeviceId, bridge.Assigned.Single().ScopeId));
        // box offers local inference but only the qwen3 model, so no peer has llama and the
        // delegation is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools["peers.delegate"].Invoke(new PeerTools.DelegateInput("run", LocalInference: true, Model: "llama"), default));

        bridge.Work.AddRange([new PeerWork { WorkId = "w1", ScopeId = "scope-a" }, new PeerWork { WorkId = "w9", ScopeId = "scope-b" }]);
        // Only w1 belongs to scope-a, so w9 is left out of the list.
        Assert.Equal(["w1"], ((IReadOnlyList<PeerWork>)(await tools["peers.work"].Invoke(new PeerTools.WorkInput(), default))!).Select(w => w.WorkId));
        // w9 belongs to scope-b, so cancelling it from scope-a is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools["peers.cancel"].Invoke(new PeerTools.CancelInput("w9"), default));
    }
}
