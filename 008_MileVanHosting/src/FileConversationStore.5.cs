using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.Runtime;

namespace MileVan.Hosting;

/// <summary>
/// Durable <see cref="IConversationStore"/> backed by a JSON file on disk. Each conversation
/// gets its own file under <c>{root}/{projectRootHash}/{conversationId}.json</c>.
///
/// Hardening:
///   - Per-conversation in-memory semaphore serializes concurrent read-modify-write cycles so a
///     SetTitle call can't race a turn recorded for the same conversation.
///   - Disk writes go through a temp file that is then moved over the target.
///   - Files use FileShare.Read during writes so other readers can still open them.
///   - A file that fails to deserialize is moved aside to a <c>*.broken-&lt;ticks&gt;</c> backup
///     before a fresh document is started.
/// </summary>
public sealed partial class FileConversationStore : IConversationStore
{
    internal sealed record Header(int version, string conversation_id, string project_root, string? title, DateTime updated_utc);

    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, GenerationMode = JsonSourceGenerationMode.Metadata, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(Header))]
    private partial class HeaderJsonContext : JsonSerializerContext { }

    public Task AppendAsync(string projectRoot, TurnRecord turn, CancellationToken cancellationToken = default)
        => WithLockAsync(projectRoot, turn.ConversationId, async () =>
        {
            var document = await LoadLockedAsync(projectRoot, turn.ConversationId, cancellationToken);
            // A turn whose id is already stored is a no-op with no write, so a retried append
            // cannot duplicate a turn.
            if (document.Turns.Any(existing => existing.Id == turn.Id))
                return;

            // Add returns a new list. The document is rebuilt rather than mutated, and the file is
            // written only after the new list is complete.
            document = document with { Turns = document.Turns.Add(turn) };
            await SaveLockedAsync(projectRoot, turn.ConversationId, document, cancellationToken);
        });

    public Task SetTitleAsync(
        string projectRoot, string conversationId, string? title, CancellationToken cancellationToken = default)
        => WithLockAsync(projectRoot, conversationId, async () =>
        {
            var document = await LoadLockedAsync(projectRoot, conversationId, cancellationToken);
            document = document with { Title = title };
            await SaveLockedAsync(projectRoot, conversationId, document, cancellationToken);
        });

    /// <summary>
    /// Run <paramref name="work"/> while holding a per-conversation semaphore so no
    /// concurrent Append/SetTitle call for the same conversation can collide with us.
    /// </summary>
    private async Task WithLockAsync(
        string projectRoot, string conversationId, Func<Task> work)
    {
        // The key uses the sanitized conversation id together with the project hash, so every call
        // that maps to the same file waits on one gate.
        var key = ConversationKey(projectRoot, conversationId);
        var gate = s_gates.GetOrAdd(key, _ => new SemaphoreSlim(initialCount: 1, maxCount: 1));
        await gate.WaitAsync();
        try { await work(); }
        finally { gate.Release(); }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Best-effort pruning of the per-conversation semaphore map so the
    /// <see cref="SemaphoreSlim"/> doesn't linger forever. We do NOT remove an entry that's
    /// currently held (count == 0) — that just means another caller is mid-flight, and
    /// removing it would orphan their Release.
    /// </remarks>
    public void ForgetConversation(string projectRoot, string conversationId)
    {
        var key = ConversationKey(projectRoot, conversationId);
        if (s_gates.TryGetValue(key, out var gate))
        {
            // SemaphoreSlim exposes CurrentCount; only recycle when not acquired.
            if (gate.CurrentCount > 0)
                s_gates.TryRemove(KeyValuePair.Create(key, gate));
        }
    }

    private async Task<ConversationDocument> LoadLockedAsync(
        string projectRoot,
        string conversationId,
        CancellationToken cancellationToken)
    {
        var path = ConversationPath(projectRoot, conversationId);
        if (!File.Exists(path))
            return ConversationDocument.New(conversationId, projectRoot);

        try
        {
            await using var stream = File.OpenRead(path);
            var document = await JsonSerializer.DeserializeAsync(
                stream, FileConversationStoreJsonContext.Default.ConversationDocument, cancellationToken);
            // A file whose JSON is the literal null deserializes to null and is treated like a
            // missing file.
            return document ?? ConversationDocument.New(conversationId, projectRoot);
        }
        catch (JsonException)
        {
            // Corrupt or schema-mismatched file. Quarantine to <id>.json.broken-<ticks> BEFORE
            // starting a fresh document, so the next Save can't overwrite the original with
            // an empty doc and lose the only copy. The rename is done inline so the backup
            // exists before we proceed.
            TryQuarantineInPlace(path);
            // After quarantine the path no longer exists, so the next save creates a new file
            // instead of replacing the corrupt one.
            return ConversationDocument.New(conversationId, projectRoot);
        }
    }

    /// <summary>
    /// Best-effort move of the conversation file to a sibling
    /// <c>*.broken-&lt;ticks&gt;</c> backup. Swallows all errors — quarantine is a
    /// safety net, not a requirement; if the move fails the caller still proceeds with the
    /// fresh document. This runs inline so the backup file exists before any subsequent
    /// Save call could overwrite the path.
    /// </summary>
    private static void TryQuarantineInPlace(string path)
    {
        try
        {
            // Invariant ticks give a digits-only suffix. If a backup with the same tick already
            // exists, the move throws, the error is swallowed, and the original file stays where
            // it is.
            var backup = path + ".broken-" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            File.Move(path, backup, overwrite: false);
        }
        catch
        {
            // Quarantine is a safety net. If we can't move the file (read-only mount, etc.),
            // we accept the data loss and let the caller proceed with a fresh document.
        }
    }

    private async Task SaveLockedAsync(
        string projectRoot,
        string conversationId,
        ConversationDocument document,
        CancellationToken cancellationToken)
    {
        var path = ConversationPath(projectRoot, conversationId);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);

        // The process id keeps two processes writing the same conversation from sharing one temp
        // file, while the gate serializes writers inside this process. The ".tmp.<pid>" suffix
        // also keeps the temp file out of every "*.json" scan.
        var tempPath = path + ".tmp." + System.Diagnostics.Process.GetCurrentProcess().Id;
        await using (var stream = new FileStream(
            tempPath, FileMode.Create, FileAccess.Write, FileShare.Read, bufferSize: 65536, useAsync: true))
        {
            // If serialization throws, only the temp file is affected and the previous
            // conversation file stays untouched.
            await JsonSerializer.SerializeAsync(
                stream, document, FileConversationStoreJsonContext.Default.ConversationDocument, cancellationToken);
        }

        // Atomic swap so a concurrent reader either sees the fully-old or fully-new file, never
        // a half-written one.
        File.Move(tempPath, path, overwrite: true);
    }

    private static string ProjectHash(string projectRoot)
    {
        // GetFullPath makes a relative root and its absolute spelling land in the same folder and
        // share the same gate key.
        var normalized = NormalizeProjectRoot(projectRoot);
        var bytes = Encoding.UTF8.GetBytes(normalized);
        var hash = SHA256.HashData(bytes);
        // Only the first 4 of the 32 hash bytes are kept, so each project folder name is 8
        // lowercase hex characters.
        return Convert.ToHexString(hash.AsSpan(0, 4)).ToLowerInvariant();
    }

    private static string NormalizeProjectRoot(string projectRoot)
        => Path.GetFullPath(projectRoot);

    private static string ConversationKey(string projectRoot, string conversationId)
        => $"{ProjectHash(projectRoot)}|{SanitizeId(conversationId)}";

    private string ConversationPath(string projectRoot, string conversationId)
    {
        var sanitizedId = SanitizeId(conversationId);
        return Path.Combine(_root, ProjectHash(projectRoot), sanitizedId + ".json");
    }

    /// <summary>
    /// Sanitize a conversation id so it can't escape the per-project directory. Conversation
    /// ids are client-provided, so we treat them as untrusted input rather than internal
    /// identifiers.
    ///
    /// Control characters and path-anchoring characters (<c>/</c>, <c>\</c>, <c>:</c>) are
    /// rejected with <see cref="ArgumentException"/>; any other character outside the
    /// allowlist <c>[A-Za-z0-9._-]</c> is stripped. A blank id becomes <c>-</c>, and a bare
    /// <c>.</c> or <c>..</c> becomes <c>_</c>.
    /// </summary>
    internal static string SanitizeId(string conversationId)
    {
        // For example, "chat 42!" becomes "chat42", while "a/b" throws.
        if (string.IsNullOrWhiteSpace(conversationId)) return "-";

        var sb = new System.Text.StringBuilder(conversationId.Length);
        foreach (var c in conversationId)
        {
            // NUL is let through this check and then dropped by the allowlist below, while other
            // characters below U+0020, such as tab or newline, throw.
            if (c != '\0' && c < 0x20)
                throw new ArgumentException($"Conversation id contains control character U+{(int)c:X4}.", nameof(conversationId));
            // Disallow path-anchoring chars outright.
            if (c == '/' || c == '\\' || c == ':')
                throw new ArgumentException($"Conversation id contains path-anchoring character '{c}'.", nameof(conversationId));
            // Allowlist: ASCII alphanumeric + . _ -. Anything else is stripped silently.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                c == '.' || c == '_' || c == '-')
            {
                sb.Append(c);
            }
        }

        // A bare "." or ".." is replaced with a safe fallback name.
        var sanitized = sb.ToString();
        // The dot check runs after stripping, so ". ." becomes ".." and then "_". Longer runs such
        // as "..." are kept as they are.
        return sanitized is "." or ".." ? "_" : sanitized;
    }

    public async Task<ConversationSnapshot> LoadAsync(
        string projectRoot, string conversationId, CancellationToken cancellationToken = default)
    {
        var path = ConversationPath(projectRoot, conversationId);
        if (!File.Exists(path))
            return EmptySnapshot(conversationId);

        try
        {
            await using var stream = File.OpenRead(path);
            var document = await JsonSerializer.DeserializeAsync(
                stream, FileConversationStoreJsonContext.Default.ConversationDocument, cancellationToken);
            if (document is null)
                return EmptySnapshot(conversationId);

            return document.ToSnapshot();
        }
        catch (JsonException)
        {
            // Corrupt file. Quarantine so a later save doesn't overwrite the original with
            // a fresh empty document and lose the only copy of the conversation history.
            TryQuarantineInPlace(path);
            return EmptySnapshot(conversationId);
        }
    }

    public async Task<string?> FindConversationIdBySessionMetadataAsync(
        string projectRoot,
        string sessionKey,
        string sessionValue,
        CancellationToken cancellationToken = default)
    {
        // Walk the project directory's files one at a time, matching on the tagged title
        // first and, for the first-message key, on the first turn's user text. Stops at the
        // first exact match.
        var directory = Path.Combine(_root, ProjectHash(projectRoot));
        if (!Directory.Exists(directory))
            return null;

        var isSessionId = sessionKey == ConversationSessionMetadata.SessionIdKey;
        var isFirst = sessionKey == ConversationSessionMetadata.FirstMessageKey;

        // The "*.json" filter skips ".tmp.<pid>" temp files and ".broken-<ticks>" backups.
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The stream is opened outside the try, so only JSON errors are skipped per file and
            // I/O errors reach the caller.
            await using var stream = File.OpenRead(file);
            try
            {
                using var doc = await JsonDocument.ParseAsync(stream, default, cancellationToken);
                var root = doc.RootElement;

                if (root.TryGetProperty("title", out var titleEl)
                    && titleEl.ValueKind == JsonValueKind.String
                    && titleEl.GetString() is { Length: > 0 } title)
                {
                    // The id stored in the file is preferred because the file name holds only the
                    // sanitized form of the id.
                    var conversationId = root.TryGetProperty("conversation_id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                        ? idEl.GetString() ?? Path.GetFileNameWithoutExtension(file)
                        : Path.GetFileNameWithoutExtension(file);

                    // Session ids match case-insensitively, while first-message text below must
                    // match exactly.
                    if (isSessionId
                        && ConversationTitle.TryParse(title, out var data)
                        && string.Equals(data.SessionId, sessionValue, StringComparison.OrdinalIgnoreCase))
                    {
                        return conversationId;
                    }

                    if (isFirst
                        && ConversationTitle.TryParseText(title, out var firstText)
                        && string.Equals(firstText, sessionValue, StringComparison.Ordinal))
                    {
                        return conversationId;
                    }
                }

                // Only the first-message key falls back to scanning turns. A session-id search
                // gives up on a file without a matching title.
                if (!isFirst || !doc.RootElement.TryGetProperty("turns", out var turns))
                    continue;

                // Conversations whose title wasn't tagged at write time can still be
                // recovered via the first turn's user text.
                var texts = turns
                    .EnumerateArray()
                    .Select(turn => turn.TryGetProperty("user_text", out var text) ? text.GetString() : null)
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .Cast<string>()
                    .ToArray();

                var first = texts.Length > 0 ? texts[0] : null;
                if (string.Equals(first, sessionValue, StringComparison.Ordinal))
                    return Path.GetFileNameWithoutExtension(file);
            }
            catch (JsonException) { /* skip per-file corruption */ }
        }

        return null;
    }

    public async Task<IReadOnlyList<string>> ListConversationIdsAsync(
        string projectRoot, CancellationToken cancellationToken = default)
    {
        var directory = Path.Combine(_root, ProjectHash(projectRoot));
        if (!Directory.Exists(directory))
            return [];

        var ids = new List<string>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // These are sanitized file names, which can differ from the ids that callers passed
            // in.
            ids.Add(Path.GetFileNameWithoutExtension(file));
        }
        return ids;
    }

    public async IAsyncEnumerable<string> ListProjectRootsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_root))
            yield break;

        foreach (var projectDir in Directory.EnumerateDirectories(_root))
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var file in Directory.EnumerateFiles(projectDir, "*.json"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                string? projectRoot = null;
                try
                {
                    await using var stream = File.OpenRead(file);
                    using var doc = await JsonDocument.ParseAsync(
                        stream, cancellationToken: cancellationToken);

                    // Read the project_root field directly from the raw JSON without
                    // deserializing the entire document. Every file in a project directory
                    // stores the same project_root, so the first valid one we find wins.
                    if (doc.RootElement.TryGetProperty("project_root", out var projRoot)
                        && projRoot.ValueKind == JsonValueKind.String)
                    {
                        // GetString on a String-kind element does not return null, so the
                        // null-forgiving operator holds here.
                        projectRoot = projRoot.GetString()!;
                    }
                }
                catch (JsonException)
                {
                    // Individual file issues are retried on next sweep; skip for now.
                    continue;
                }

                if (projectRoot is not null)
                {
                    yield return projectRoot;
                    // Only the first file that yields a project_root is read in each project
                    // directory, and files that fail to parse are passed over.
                    break; // one read per project directory suffices
                }
            }
        }
    }

    /// <summary>
    /// An empty snapshot has a null title and no turns, whether the file is missing, holds null, or
    /// is corrupt.
    /// </summary>
    private static ConversationSnapshot EmptySnapshot(string conversationId) =>
        new(conversationId, null, []);
}
