using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// The repair-binding sidecar delivered to the serve process. Every field
/// is advisory: it names which repaired release this node should flip to,
/// or requests a re-probe, but the loop admits its own commit or pulls again.
/// </summary>
public sealed record InstalledRepairBinding(
    string Id,
    string Commit,
    string EvidenceDigest)
{
    /// <summary>The item's ItemRevision, so a stale offer cannot replay.</summary>
    public long ItemRevision { get; init; }

    /// <summary>
    /// Service bookkeeping, never evidence: stamped by the serve loop so it
    /// does not re-attempt a repair that already failed. Nothing in this
    /// feature reads it as proof that anything was admitted.
    /// </summary>
    public DateTime? LastAttemptUtc { get; init; }

    /// <summary>
    /// The typed Quest-goal -> FullAssemblyFitness -> AcceptedProbe ->
    /// repair-item relation (contract §4). Echoed back verbatim by the
    /// pull-complete report as this node's own delivery record; a node never
    /// decides Quest-goal achievement from installed-release evidence.
    /// </summary>
    public GoalRepairLink? GoalRepair { get; init; }

    /// <summary>The app data root the binding was made for.</summary>
    public string AppRoot { get; init; } = "";
}

/// <summary>The installed repair bindings file: a JSON array of <see cref="InstalledRepairBinding"/>.</summary>
public static class InstalledRepairBindingStore
{
    /// <summary>The bindings saved at <paramref name="path"/>; none when the file does not exist.</summary>
    public static async Task<IReadOnlyList<InstalledRepairBinding>> LoadAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return [];
        await using var stream = File.OpenRead(path);
        return await System.Text.Json.JsonSerializer.DeserializeAsync<InstalledRepairBinding[]>(stream,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), ct).ConfigureAwait(false) ?? [];
    }
}
