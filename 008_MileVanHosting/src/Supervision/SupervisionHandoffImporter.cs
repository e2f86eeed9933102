/*
 * Imports a supervision handoff manifest from a local file and records it in the supervision
 * state. The manifest is read under a 1 MiB bound, parsed with web JSON defaults and checked for
 * owner, evidence digest and goal list. Each bound goal is then checked against the goal store.
 * Only if every check passes does it take the registration lock and then the state lock, advance
 * the generation, switch to Observability mode and store the SHA-256 of the exact bytes read.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using MileVan.Hosting.Goals;
using SydeTor.Coding.Supervision;

namespace MileVan.Hosting.Supervision;

public static class SupervisionHandoffImporter
{
    public static async Task ImportAsync(MileVanDataPaths paths, string manifest, CancellationToken ct = default)
    {
        var file = new FileInfo(manifest);
        // The file must exist, be at most 1048576 bytes and not be a symbolic link.
        if (!file.Exists || file.Length > 1048576 || (file.LinkTarget is not null))
            throw new InvalidDataException("A bounded local handoff manifest is required.");
        await using var input = new FileStream(manifest, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var bounded = new MemoryStream();
        var copy = new byte[8192];
        int count;
        // The bound is checked again while reading, so a file that grows after the size check
        // still fails. For example, with 1,044,480 bytes buffered and an 8192-byte read, the total
        // of 1,052,672 exceeds the bound and the import throws.
        while ((count = await input.ReadAsync(copy, ct).ConfigureAwait(false)) is not 0)
        {
            if (bounded.Length + count > 1048576) throw new InvalidDataException("The handoff exceeds its bound.");
            bounded.Write(copy, 0, count);
        }
        var bytes = bounded.ToArray();
        var handoff = JsonSerializer.Deserialize<SupervisionHandoff>(bytes, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Invalid supervision handoff.");
        // The owner must be non-blank and at most 100 characters, and the digest exactly 64 hex
        // characters. There must be 1 to 64 goals, none null, with no repeated Id.
        if (string.IsNullOrWhiteSpace(handoff.ExternalOwner) || handoff.ExternalOwner.Length > 100 ||
            handoff.EvidenceDigest is not { Length: 64 } || !handoff.EvidenceDigest.All(Uri.IsHexDigit) ||
            handoff.Goals is not { Count: >= 1 and <= 64 } goals || goals.Any(g => g is null) || goals.Select(g => g.Id).Distinct().Count() != goals.Count)
            throw new InvalidDataException("Invalid handoff owner, evidence digest or bounded goal identities.");
        var goalStore = new FileCodingGoalStore(paths);
        foreach (var binding in handoff.Goals)
        {
            // Each goal must still exist, have no Mission, be in the "lanverel-code" partition,
            // match the binding's conversation and current intent digest, and be the latest goal
            // of that conversation. Any mismatch throws before the state is touched.
            var goal = await goalStore.GetAsync(binding.Id, ct).ConfigureAwait(false);
            if (goal is null || goal.Mission is not null || goal.PartitionKey != "lanverel-code" || goal.ConversationId != binding.ConversationId || SupervisionPolicy.Intent(goal) != binding.WorkIntentDigest
                || await goalStore.GetLatestForConversationAsync(goal.PartitionKey, binding.ConversationId, ct).ConfigureAwait(false) is not { } latest || latest.Id != goal.Id)
                throw new InvalidDataException("The handoff no longer matches the existing goal and its current intent.");
        }
        var store = new SupervisionStore(paths);
        // The digest covers the raw manifest bytes, not the parsed object, and Convert.ToHexString
        // gives uppercase hex.
        var digest = Convert.ToHexString(SHA256.HashData(bytes));
        await store.RegistrationAsync(() => store.UpdateAsync(state =>
        {
            // Optimistic concurrency: a handoff prepared against an older generation is refused.
            if (state.Generation != handoff.ExpectedGeneration)
                throw new InvalidOperationException("A newer supervision control superseded this handoff.");
            // Restart and startup tokens and RecoveryHeld are cleared, and the event message
            // depends on whether the controller already released ownership.
            return SupervisionPolicy.Event(state with
            {
                Generation = state.Generation + 1, Mode = SupervisionMode.Observability,
                Goals = handoff.Goals.ToArray(), ExternalOwner = handoff.ExternalOwner,
                ExternalOwnerReleased = handoff.Released,
                HandoffDigest = digest, RestartToken = null, StartupToken = null, RecoveryHeld = false
            }, handoff.Released
                ? "Controller release recorded; inspect shadow observations before takeover."
                : "Handoff scope recorded; waiting for the external controller to release ownership.", DateTimeOffset.UtcNow);
        }, ct), ct).ConfigureAwait(false);
    }
}
