/*
 * Measures how long opening an existing conversation takes, stage by stage, and returns the
 * timings and memory figures as a report that can be written to and read back from JSON. RunAsync
 * first lists recent conversations, then loads the transcript, then loads runner history through a
 * service provider built over the same store instances, and finally restores a working-context
 * checkpoint from the loaded transcript. One stopwatch is restarted for each stage, and a second
 * covers the whole run. Memory is read only after timing stops and a forced collection has run.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;

namespace MileVan.Hosting;

/// <summary>Measured timings for opening an existing conversation.</summary>
public sealed record SessionOpenReport
{
    public required string ConversationId { get; init; }
    /// <summary>
    /// Process age when RunAsync began, so it is not part of TotalMs.
    /// </summary>
    public double ProcessStartMs { get; init; }
    public double ListRecentMs { get; init; }
    public int SessionsListed { get; init; }
    public double TranscriptLoadMs { get; init; }
    public int TranscriptMessages { get; init; }
    public double HistoryLoadMs { get; init; }
    public int HistoryEntries { get; init; }
    public double CheckpointRestoreMs { get; init; }
    public string CheckpointStatus { get; init; } = "";
    public double TotalMs { get; init; }
    public double RetainedHeapMb { get; init; }
    public double WorkingSetMb { get; init; }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and null-valued
    /// properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// Returns null when the JSON text is the literal null, and throws on malformed input.
    /// </summary>
    public static SessionOpenReport? FromJson(string json) =>
        JsonSerializer.Deserialize<SessionOpenReport>(json, Json);
}

/// <summary>
/// Deterministic production-host benchmark: store → transcript → history → checkpoint.
/// Offline, no agent turn. Tree/search are O(n) lookups deliberately not benchmarked here.
/// </summary>
public static class SessionOpenBenchmark
{
    /// <summary>Pinned context authority shared with
    /// <see cref="SeedReport.AuthorityDigest"/> so the benchmark restores a seeded
    /// checkpoint instead of rejecting it as a fork with identical history.</summary>
    public const string AuthorityDigest = "session-open-benchmark";

    public static async Task<SessionOpenReport> RunAsync(
        MileVanDataPaths paths,
        string conversationId,
        Guid profileId,
        CancellationToken ct = default)
    {
        // Both times are compared in UTC, so a process started at 10:00:00.000 and read at
        // 10:00:01.250 gives 1250 ms.
        var processStart = (DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime())
            .TotalMilliseconds;
        var total = Stopwatch.StartNew();
        var conversations = new FileConversationStore(paths);
        var transcripts = new FileAgentSessionStore(paths);
        var journal = new FileTranscriptJournal(paths);

        var sw = Stopwatch.StartNew();
        // At most 25 entries are requested, and SessionsListed reports how many actually came
        // back.
        var listed = await conversations.ListRecentAsync(25, ct).ConfigureAwait(false);
        var listMs = sw.Elapsed.TotalMilliseconds;

        sw.Restart();
        var transcript = await transcripts.LoadAsync(conversationId, ct).ConfigureAwait(false);
        var transcriptMs = sw.Elapsed.TotalMilliseconds;

        var services = new ServiceCollection();
        services.AddLogging();
        // Registers the store instances created above, so the runner reads through the same
        // objects the earlier stages used.
        services.AddSingleton<SydeTor.Agent.Runtime.IConversationStore>(conversations);
        services.AddSingleton<IAgentSessionStore>(transcripts);
        services.AddSingleton(journal);
        using var provider = services.BuildServiceProvider();

        using var runner = new ConversationRunner(provider, conversationId);
        sw.Restart();
        await runner.LoadHistoryAsync(ct).ConfigureAwait(false);
        var historyMs = sw.Elapsed.TotalMilliseconds;
        var entries = runner.Entries;

        var checkpoints = new WorkingContextCheckpointManager(
            new FileWorkingContextCheckpointStore(paths),
            new CodingWorkingContextSourceValidator());
        // The third identity argument is null, and the authority carries the pinned digest.
        var identity = new WorkingContextState(
            new WorkingContextIdentity(profileId, conversationId, null),
            new WorkingContextAuthority { Objective = "benchmark", Digest = AuthorityDigest });
        sw.Restart();
        // Restore reuses the transcript already in memory, so this timing does not include reading
        // the transcript file again.
        var checkpoint = await checkpoints.RestoreAsync(identity, transcript, ct).ConfigureAwait(false);
        var checkpointMs = sw.Elapsed.TotalMilliseconds;

        // Stopped before the collections below, so GC time is not counted in TotalMs.
        total.Stop();
        // Collecting, waiting for finalizers, then collecting again also reclaims objects released
        // by finalizers before the retained heap is read.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        var retained = GC.GetTotalMemory(false);
        var workingSet = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;

        // Keeps the loaded results reachable until after the memory reading, so the retained heap
        // still includes them.
        GC.KeepAlive(transcript);
        GC.KeepAlive(entries);
        GC.KeepAlive(checkpoint);
        GC.KeepAlive(listed);

        // Timings are rounded to one decimal place, and sizes are divided by 1,048,576, so
        // 52,428,800 bytes is reported as 50.0 MB.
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
            CheckpointStatus = checkpoint.Status.ToString(),
            TotalMs = Math.Round(total.Elapsed.TotalMilliseconds, 1),
            RetainedHeapMb = Math.Round(retained / 1_048_576.0, 1),
            WorkingSetMb = Math.Round(workingSet / 1_048_576.0, 1),
        };
    }
}
