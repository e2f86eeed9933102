/*
 * Keeps a task's saved browser checks as append-only procedure histories in the store, one per
 * check under the profile, a per-task agent id and the check's id. ExecuteAsync either verifies a
 * new definition or replays the revision in use: it hashes the working folder, runs the given
 * assert and validate calls, hashes the folder again, and appends a "verified" entry only for a
 * first-time pass on source that did not change. RollbackAsync appends an "activate" entry
 * instead. Read replays the entries to rebuild the revisions and the one in use. Every write goes
 * through the store's compare-exchange on the history version.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Agent.Procedures;

namespace SydeTor.Coding.Projects;

/// <summary>
/// The saved browser checks of a task, each kept as an agent procedure history (one JSON record per change: a
/// verified revision, or an earlier revision put back in use) under the task's profile and id. A check runs in
/// the preview through the given browser calls; only a pass on unchanged source is saved.
/// </summary>
public sealed class TaskPreviewCheckProcedure(IAgentProcedureStore store)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Matched by folder name at any depth, so a nested node_modules or bin is skipped as well.
    /// </summary>
    private static readonly string[] SkippedFolders = [".git", "node_modules", "bin", "obj", ".vs", ".idea", "dist", "build", ".next"];

    /// <summary>One stored change.</summary>
    private sealed record Entry(string Kind, Guid Id, DateTimeOffset At, TaskPreviewCheckDefinition? Definition = null,
        string? EvidenceHash = null, string? SourceFingerprint = null);

    /// <summary>The lowercase hex SHA-256 of <paramref name="text"/>'s UTF-8 bytes.</summary>
    public static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// All of a task's checks share this agent id, so the store's list by profile and agent id
    /// returns exactly that task's checks.
    /// </summary>
    private static string AgentId(TaskPreviewRun run) => "task-preview/" + run.Binding.TaskId;

    /// <summary>
    /// The "N" format (32 hex digits, no hyphens) is the form Read parses back from the key name.
    /// </summary>
    private static AgentProcedureKey Key(TaskPreviewRun run, Guid checkId)
        => new(run.Binding.ProfileId, AgentId(run), checkId.ToString("N"));

    /// <summary>The task's checks, each with its revisions.</summary>
    public async Task<IReadOnlyList<TaskPreviewSavedCheck>> ListAsync(TaskPreviewRun run, CancellationToken ct)
    {
        var histories = await store.ListAsync(run.Binding.ProfileId, AgentId(run), ct).ConfigureAwait(false);
        // Histories that Read rejects are dropped, and checks are ordered by the time their first
        // revision was verified.
        return histories.Select(Read).Where(check => check is not null).Cast<TaskPreviewSavedCheck>()
            .OrderBy(check => check.Revisions[0].VerifiedAt).ToArray();
    }

    /// <summary>
    /// Verifies <paramref name="definition"/> (saved as a new revision on a pass), or, without one, runs the
    /// revision in use with <paramref name="inputs"/>. <paramref name="assert"/> looks in the page,
    /// <paramref name="validate"/> confirms the page afterwards; the source is fingerprinted on both sides.
    /// </summary>
    public async Task<TaskPreviewCheckReceipt> ExecuteAsync(
        TaskPreviewRun run, Guid id, long version, TaskPreviewCheckDefinition? definition, TaskPreviewCheckOverrides? inputs,
        string launchPlanHash,
        Func<TaskPreviewCheckAssertion, CancellationToken, Task<TaskPreviewCheckObservation>> assert,
        Func<TaskPreviewCheckObservation, CancellationToken, Task> validate,
        CancellationToken ct)
    {
        var history = await store.GetAsync(Key(run, id), ct).ConfigureAwait(false);
        // A check that was never saved has no history and counts as version 0, so a new check must
        // be sent with version 0.
        if ((history?.Version ?? 0) != version) throw new InvalidOperationException("This check changed. Refresh checks and try again.");
        var saved = history is null ? null : Read(history);
        TaskPreviewCheckRevision? active = null;
        if (definition is null)
        {
            active = saved?.Revisions.FirstOrDefault(r => r.Id == saved.ActiveRevisionId)
                ?? throw new InvalidOperationException("This check has no verified revision.");
            // Only the viewport can be overridden, and the stored definition stays unchanged.
            definition = active.Definition with { Viewport = inputs?.Viewport ?? active.Definition.Viewport };
        }
        else Validate(definition);

        // The fingerprint is blocking file I/O, so it runs on the thread pool. Taking it before
        // assert and again after validate brackets the whole look at the page.
        var before = await Task.Run(() => Fingerprint(run.Binding.WorkingRoot), ct).ConfigureAwait(false);
        var observed = await assert(new TaskPreviewCheckAssertion(definition.Viewport, definition.Role, definition.Name, definition.ExactText), ct).ConfigureAwait(false);
        await validate(observed, ct).ConfigureAwait(false);
        var after = await Task.Run(() => Fingerprint(run.Binding.WorkingRoot), ct).ConfigureAwait(false);
        // A null fingerprint on either side gives Unknown. Unknown does not block a pass; only
        // Stale does.
        var source = before is null || after is null ? TaskPreviewCheckSource.Unknown
            : before == after ? TaskPreviewCheckSource.Fresh : TaskPreviewCheckSource.Stale;
        // The evidence ties the launch plan, the definition (with any overridden viewport), the
        // observation and the source hash afterwards into one digest.
        var evidence = Hash(JsonSerializer.Serialize(new { launchPlanHash, definition, observed, source = after?.ContentSha256 }, Json));
        var passed = observed.Matched && source != TaskPreviewCheckSource.Stale;
        Guid? revision = active?.Id;
        // Only a new definition (active is null) is ever saved. A passing run of the revision in
        // use writes nothing.
        if (passed && active is null)
        {
            revision = Guid.NewGuid();
            // The history read at the start is passed along, so if another change landed during
            // the check, the compare-exchange fails instead of overwriting it.
            await AppendAsync(run, id, history, new Entry("verified", revision.Value, observed.ObservedAt, definition, evidence, after?.ContentSha256), ct).ConfigureAwait(false);
        }
        var message = !observed.Matched ? observed.Detail
            : source == TaskPreviewCheckSource.Stale ? "The task's source changed while checking. Run the check again."
            : active is null ? "Verified and saved." : "The check passed.";
        // A failed verification reports no revision. A run of a saved check reports the revision
        // it ran, whether it passed or failed.
        return new TaskPreviewCheckReceipt(run, id, passed ? revision : active?.Id, passed, message, observed, source, after, launchPlanHash, evidence);
    }

    /// <summary>Puts <paramref name="revisionId"/> back in use at <paramref name="version"/>.</summary>
    public async Task RollbackAsync(TaskPreviewRun run, Guid id, long version, Guid revisionId, CancellationToken ct)
    {
        var history = await store.GetAsync(Key(run, id), ct).ConfigureAwait(false);
        if ((history?.Version ?? 0) != version) throw new InvalidOperationException("This check changed. Refresh checks and try again.");
        // Only a revision already verified for this check can be put back.
        if (history is null || Read(history)?.Revisions.Any(r => r.Id == revisionId) != true)
            throw new InvalidOperationException("That revision is not saved for this check.");
        await AppendAsync(run, id, history, new Entry("activate", revisionId, DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
    }

    private async Task AppendAsync(TaskPreviewRun run, Guid id, AgentProcedureHistory? history, Entry entry, CancellationToken ct)
    {
        var key = Key(run, id);
        var version = history?.Version ?? 0;
        // The history gains one JSON entry and its version rises by one. For example, a history at
        // version 2 with two entries becomes version 3 with three.
        var replacement = new AgentProcedureHistory(key, version + 1, [.. history?.Revisions ?? [], JsonSerializer.Serialize(entry, Json)]);
        // The swap succeeds only if the store still holds the version read earlier.
        if (!await store.CompareExchangeAsync(key, version, replacement, ct).ConfigureAwait(false))
            throw new InvalidOperationException("This check changed. Refresh checks and try again.");
    }

    private static void Validate(TaskPreviewCheckDefinition definition)
    {
        // The viewport must be a defined enum value, the title 1–100 characters and the role 1–48.
        // The name may be empty but at most 200 characters, and the exact text at most 500.
        if (!Enum.IsDefined(definition.Viewport) || definition.Title.Length is 0 or > 100 || definition.Role.Length is 0 or > 48 ||
            definition.Name.Length > 200 || definition.ExactText?.Length > 500)
            throw new ArgumentException("The check's title, role, name or text is out of bounds.", nameof(definition));
    }

    private static TaskPreviewSavedCheck? Read(AgentProcedureHistory history)
    {
        var revisions = new List<TaskPreviewCheckRevision>();
        var active = Guid.Empty;
        // The entries are replayed in stored order, so revisions come out oldest first.
        foreach (var text in history.Revisions)
        {
            var entry = JsonSerializer.Deserialize<Entry>(text, Json) ?? throw new InvalidDataException("A saved check is unreadable.");
            if (entry is { Kind: "verified", Definition: { } definition })
            {
                revisions.Add(new TaskPreviewCheckRevision(entry.Id, definition, entry.At, entry.EvidenceHash ?? "", entry.SourceFingerprint));
                // Each newly verified revision becomes the one in use.
                active = entry.Id;
            }
            else if (entry.Kind == "activate" && revisions.Any(r => r.Id == entry.Id)) active = entry.Id;
        }
        // A history with no verified revision, or whose key name is not an "N"-format Guid, yields
        // no check.
        return revisions.Count == 0 || !Guid.TryParseExact(history.Key.Name, "N", out var id)
            ? null
            : new TaskPreviewSavedCheck(id, history.Version, active, revisions);
    }

    /// <summary>
    /// The SHA-256 over every source file's relative path and content under <paramref name="root"/> (build,
    /// dependency and VCS folders left out); null past 20,000 files or 256 MB, or when a file can't be read.
    /// </summary>
    internal static TaskPreviewSourceSnapshot? Fingerprint(string root)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var files = 0;
        long bytes = 0;
        var pending = new Stack<string>([root]);
        var found = new List<string>();
        try
        {
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                // Linked folders are not followed, so a link cannot pull in outside files or loop
                // back on itself.
                foreach (var directory in Directory.EnumerateDirectories(folder))
                    if (!SkippedFolders.Contains(Path.GetFileName(directory)) && new DirectoryInfo(directory).LinkTarget is null) pending.Push(directory);
                found.AddRange(Directory.EnumerateFiles(folder));
                // The count is tested after each folder's files are added, so the walk stops at
                // the first folder that pushes the total past 20,000.
                if (found.Count > 20_000) return null;
            }
            // Relative paths with forward slashes in ordinal order make the hash independent of
            // enumeration order and of the platform's path separator.
            foreach (var file in found.Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Order(StringComparer.Ordinal))
            {
                var content = File.ReadAllBytes(Path.Combine(root, file));
                bytes += content.Length;
                // The limit is 268,435,456 bytes, counted across the files read so far.
                if (bytes > 256L * 1024 * 1024) return null;
                // Each file is prefixed with its path and length. For example, a 3-byte "src/a.ts"
                // adds "src/a.ts\n3\n" before its bytes, so content cannot shift across a file
                // boundary unnoticed.
                hash.AppendData(Encoding.UTF8.GetBytes(file + "\n" + content.Length + "\n"));
                hash.AppendData(content);
                files++;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        // The snapshot pairs the lowercase hex digest with the number of files hashed.
        return new TaskPreviewSourceSnapshot(Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), files);
    }
}
