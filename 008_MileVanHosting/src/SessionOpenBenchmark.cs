/*
 * Times each step of opening one stored conversation from local files and reports the timings with
 * memory figures. The conversation store, session store and journal are created once, and the same
 * instances feed the recent-session listing, the transcript load, a ConversationRunner's history
 * load and then a checkpoint restore. One stopwatch is restarted around each awaited step, while a
 * second covers the whole sequence. After timing ends, the process runs full garbage collections
 * and reads heap size and working set while the loaded results are still held.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.ToolUseEngine;

namespace MileVan.Hosting;

/// <summary>
/// Measures cold local session opening without contacting a model. It uses the file-based session store,
/// transcript journal and checkpoint restore.
/// </summary>
public static class SessionOpenBenchmark
{
    /// <summary>
    /// This value becomes the Digest of the working-context authority that is passed to the
    /// checkpoint restore.
    /// </summary>
    public const string AuthorityDigest = "session-open-benchmark";

    public static async Task<SessionOpenReport> RunAsync(
        MileVanDataPaths paths, string conversationId, Guid profileId, CancellationToken ct = default)
    {
        // Milliseconds from the start time the OS recorded for the process to entry here, so this
        // covers startup before the benchmark and no step below.
        double processStart = (DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime())
            .TotalMilliseconds;
        // The total spans the listing through the checkpoint restore and is stopped before the
        // collections and memory reads.
        var total = Stopwatch.StartNew();
        var conversations = new FileConversationStore(paths);
        var transcripts = new FileAgentSessionStore(paths);
        var journal = new FileTranscriptJournal(paths);

        // Each phase restarts sw and reads it right after its awaited call, so a figure holds only
        // that call.
        var sw = Stopwatch.StartNew();
        var listed = await conversations.ListRecentAsync(25, ct).ConfigureAwait(false);
        double listMs = sw.Elapsed.TotalMilliseconds;

        sw.Restart();
        var transcript = await transcripts.LoadAsync(conversationId, ct).ConfigureAwait(false);
        double transcriptMs = sw.Elapsed.TotalMilliseconds;

        // The runner gets a container holding the same store instances used above: both stores
        // under their interfaces and the journal under its concrete type.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<SydeTor.Agent.Runtime.IConversationStore>(conversations);
        services.AddSingleton<SydeTor.Agent.ToolUseEngine.IAgentSessionStore>(transcripts);
        services.AddSingleton(journal);
        using ServiceProvider provider = services.BuildServiceProvider();

        using var runner = new ConversationRunner(provider, conversationId, allowInstalledRepair: true);
        sw.Restart();
        await runner.LoadHistoryAsync(ct).ConfigureAwait(false);
        double historyMs = sw.Elapsed.TotalMilliseconds;
        var entries = runner.Entries;

        var checkpoints = new FileWorkingContextCheckpointStore(paths);
        var manager = new WorkingContextCheckpointManager(
            checkpoints, new CodingWorkingContextSourceValidator());
        var state = new SydeTor.Agent.ToolUseEngine.WorkingContextState(
            new SydeTor.Agent.ToolUseEngine.WorkingContextIdentity(profileId, conversationId),
            new SydeTor.Agent.ToolUseEngine.WorkingContextAuthority
            {
                Objective = "benchmark", Digest = AuthorityDigest
            });
        // The restore takes the transcript loaded earlier, so its time excludes reading the
        // transcript again.
        sw.Restart();
        var restore = await manager.RestoreAsync(
            state, transcript, ct).ConfigureAwait(false);
        double checkpointMs = sw.Elapsed.TotalMilliseconds;
        total.Stop();

        // Collecting again after WaitForPendingFinalizers also frees objects whose finalizers ran
        // after the first pass, so the heap reading counts only reachable memory.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        long managed = GC.GetTotalMemory(forceFullCollection: false);
        long workingSet = Process.GetCurrentProcess().WorkingSet64;
        // KeepAlive holds the loaded results reachable until after the memory reading, so their
        // size is counted as retained heap.
        GC.KeepAlive(transcript);
        GC.KeepAlive(entries);
        GC.KeepAlive(restore);
        GC.KeepAlive(listed);

        // Times are rounded to one decimal, and byte counts are divided by 1,048,576, so 5,242,880
        // bytes reports as 5.0.
        return new SessionOpenReport
        {
            ConversationId = conversationId,
            ProcessStartMs = Math.Round(processStart, 1),
            ListRecentMs = Math.Round(listMs, 1),
            SessionsListed = listed.Count,
            TranscriptLoadMs = Math.Round(transcriptMs, 1),
            TranscriptMessages = transcript.Count,
            HistoryLoadMs = Math.Round(historyMs, 1),
            HistoryEntries = entries.Count,
            CheckpointRestoreMs = Math.Round(checkpointMs, 1),
            CheckpointStatus = restore.Status.ToString(),
            TotalMs = Math.Round(total.Elapsed.TotalMilliseconds, 1),
            RetainedHeapMb = Math.Round(managed / 1048576.0, 1),
            WorkingSetMb = Math.Round(workingSet / 1048576.0, 1)
        };
    }
}
