using System.Text.Json;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.History;

namespace MileVan.Hosting;

public sealed partial class FileConversationStore : IConversationStore
{
    private const string HeaderExtension = ".json";
    private const string JournalExtension = ".turns.jsonl";
    private readonly string _directory;
    private readonly FileTaskOwnership _ownership;
    private readonly ILogger _logger;
    internal FileTaskOwnership Ownership => _ownership;
    private readonly object _gate = new();
    private readonly Dictionary<string, Conversation> _cache = new();

    internal void Invalidate(string id) { lock (_gate) _cache.Remove(id); }
    private IDisposable BeginWrite(string id)
    {
        // Check binding before calling Write, which binds the id. Afterwards this always reports
        // bound, so a first write would never drop a stale cached copy.
        bool newlyBound = !_ownership.IsBound(id);
        var gate = _ownership.Write(id);
        // Another process may have created the conversation after this store was
        // constructed. Reload only after winning the logical-write gate.
        if (newlyBound) Invalidate(id);
        return gate;
    }
    private readonly HashSet<string> _reportedStrayFiles = new(StringComparer.OrdinalIgnoreCase);

    public FileConversationStore(MileVanDataPaths paths, ILogger<FileConversationStore>? logger = null)
    {
        _directory = paths.SessionsDirectory;
        _ownership = new(paths);
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<FileConversationStore>.Instance;
    }

    // ── The single creation path ─────────────────────────────────────

    public Task<ChatConversationInfo> CreateAsync(Guid? profileId = null, CancellationToken ct = default)
        => GetOrCreateAsync(Guid.NewGuid().ToString("N"), "Untitled", profileId, ct);

    /// <summary>Introduces the session's single conversation, or reports the existing one.
    /// Introduction is serialized, like every other write here.</summary>
    public Task<ChatConversationInfo> GetOrCreateAsync(string conversationId, string title, Guid? profileId = null, CancellationToken ct = default)
    {
        // Take the cross-process write gate before the in-process lock, so the Load below sees
        // whatever another process wrote before the gate was won.
        using var _ = BeginWrite(conversationId);
        lock (_gate)
            return Task.FromResult((Load(conversationId) ?? Create(conversationId, title, profileId)).Header.Info);
    }

    public Task<ChatConversationInfo?> GetAsync(string conversationId, CancellationToken ct = default)
    {
        lock (_gate)
            return Task.FromResult(
                _cache.TryGetValue(conversationId, out var conversation) ? conversation.Header.Info : ReadHeader(conversationId)?.Info);
    }

    /// <summary>The picker's listing — and not one byte more.
    /// No turns line is ever opened, and a missing or unreadable header is skipped rather than
    /// failing the whole listing: a bad file must not make every saved session unreachable.</summary>
    public Task<IReadOnlyList<ChatConversationInfo>> ListRecentAsync(int take = 25, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var list = new List<ChatConversationInfo>();
            foreach (var id in EnumerateHeaderIds())
            {
                // A cached header is used as is, so a session this store is writing lists with its
                // in-memory values.
                var info = _cache.TryGetValue(id, out var cached) ? cached.Header.Info : ReadListingInfo(id);
                if (info != null) list.Add(info);
            }
            return Task.FromResult<IReadOnlyList<ChatConversationInfo>>(list
                .OrderByDescending(c => c.LastActivityUtc)
                .Take(take)
                .ToList());
        }
    }
    /// <summary>
    /// Returns the id with the latest activity, or null when no readable header exists.
    /// </summary>
    public async Task<string?> GetLatestIdAsync(CancellationToken ct = default)
        => (await ListRecentAsync(take: 1, ct).ConfigureAwait(false)).FirstOrDefault()?.Id;

    public Task<IReadOnlyList<ChatConversationSearchResult>> SearchAsync(string query, int take = 50, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Unlike listing, search loads every conversation in full. That reads each journal,
            // fills the cache, and may migrate header turns.
            var legacySessions = new List<HistorySessionDocument>();
            var infos = new Dictionary<string, ChatConversationInfo>(StringComparer.Ordinal);
            foreach (var id in EnumerateHeaderIds())
            {
                ct.ThrowIfCancellationRequested();
                var conversation = Load(id);
                if (conversation == null) continue;
                var info = conversation.Header.Info;
                infos[info.Id] = info;
                legacySessions.Add(new(
                    info.Id,
                    info.Title,
                    "",
                    info.CreatedUtc,
                    info.LastActivityUtc,
                    conversation.Turns
                        .Select(t => new HistoryTurn(t.Id, t.UserText, t.AssistantText, t.CreatedUtc, t.CompletedUtc, t.IsContinuation))
                        .ToList()));
            }
            // A null query searches as an empty string.
            var options = new HistorySearchOptions(query ?? "") { IncludeResponses = true };

            var results = ConversationSearch.Search(legacySessions, options, take)
                .Select(r => new ChatConversationSearchResult(infos[r.Session.Id], r.Preview, r.TurnId))
                .ToList();
            return Task.FromResult<IReadOnlyList<ChatConversationSearchResult>>(results);
        }
    }

    public Task<IReadOnlyList<ChatTurnInfo>> LoadTurnsAsync(string conversationId, CancellationToken ct = default)
    {
        lock (_gate)
            return Task.FromResult<IReadOnlyList<ChatTurnInfo>>(
                Load(conversationId)?.Turns.ToList() ?? new List<ChatTurnInfo>());
    }

    /// <summary>Reads a conversation as it is on disk — journal-first, since the journal belongs to
    /// whichever process is typing into it, while the header belongs to whichever process started.
    /// The header is consulted last and only for turns the journal lacks, so two tabs resuming the
    /// same session see the same turns (and the same ids). Unlike <see cref="Load"/> this touches
    /// neither the cache nor the header, which is what makes it safe to poll while another
    /// process owns the turn.</summary>
    internal IReadOnlyList<ChatTurnInfo> ObserveTurns(string conversationId)
    {
        // Journal turns win. Header turns fill in only ids the journal lacks, and the merged list
        // is ordered by Sequence.
        var turns = ReadJournal(conversationId);
        var known = turns.Select(t => t.Id).ToHashSet();
        var headerTurns = ReadHeader(conversationId)?.Turns;
        if (headerTurns != null)
            turns.AddRange(headerTurns.Where(t => t != null && known.Add(t.Id)));
        return turns.OrderBy(t => t.Sequence).ToArray();
    }

    // ── Turn log (append-only; crash safety without read-modify-write) ──

    public Task<ChatTurnInfo> AppendUserTurnAsync(string conversationId, string userText,
        IReadOnlyList<TurnImageAttachment>? images = null,
        IReadOnlyList<TurnFileAttachment>? files = null,
        CancellationToken ct = default)
        => Append(conversationId, userText, images, files, isContinuation: false);

    public Task<ChatTurnInfo> AppendContinuationTurnAsync(string conversationId, string continuationPrompt, CancellationToken ct = default)
        => Append(conversationId, continuationPrompt, images: null, files: null, isContinuation: true);

    private Task<ChatTurnInfo> Append(string conversationId, string userText,
        IReadOnlyList<TurnImageAttachment>? images, IReadOnlyList<TurnFileAttachment>? files, bool isContinuation)
    {
        using var _ = BeginWrite(conversationId);
        lock (_gate)
        {
            var conversation = Load(conversationId) ?? Create(conversationId, "Untitled", null);
            // Sequence is the count of turns already loaded, so it is zero-based: the third turn
            // of a conversation gets 2. This relies on Load returning every turn, including
            // migrated header turns.
            var turn = new ChatTurnInfo(
                Guid.NewGuid(), conversationId, conversation.Turns.Count,
                userText, assistantText: null,
                profileId: null, reasoningContent: null,
                createdUtc: DateTime.UtcNow,
                completedUtc: null, metadataJson: null,
                imagesJson: null, filesJson: null, usageJson: null,
                images: images, files: files,
                isContinuation: isContinuation);
            // Write the journal line before touching the cache or header. If the append throws,
            // memory is unchanged. If the header save fails, the turn is already durable in the
            // journal, which is where turns are read from.
            AppendJournalLine(conversationId, new JournalEntry { Turn = turn });
            conversation.Turns.Add(turn);
            // Listing reads headers only, so activity must be stamped on the header for a new turn
            // to move the session up the recent list.
            conversation.Header.Info = conversation.Header.Info with { LastActivityUtc = DateTime.UtcNow };
            SaveHeader(conversationId, conversation.Header);
            return Task.FromResult(turn);
        }
    }

    public Task CompleteAssistantTurnAsync(Guid turnId,
        string? assistantText, Guid? profileId, TimeSpan duration, string? reasoningContent = null,
        CancellationToken ct = default, string? metadataJson = null)
    {
        lock (_gate)
        {
            var found = FindTurn(turnId);
            if (found == null) return Task.CompletedTask;
            var (id, conversation, index) = found.Value;
            // The cross-process write gate is taken only after the turn has been found. Reload and
            // re-find the turn under the gate, because winning it may have dropped the cached copy
            // and the turn list can differ on disk.
            using var _ = BeginWrite(id);
            conversation = Load(id);
            if (conversation == null) return Task.CompletedTask;
            index = conversation.Turns.FindIndex(t => t.Id == turnId);
            if (index < 0) return Task.CompletedTask;
            var completion = new TurnCompletion(turnId, assistantText, profileId, DateTime.UtcNow, reasoningContent, metadataJson, duration);
            // A completion is a separate journal line naming the turn, not a rewrite of the turn's
            // line. That keeps the journal append-only.
            AppendJournalLine(id, new JournalEntry { Completion = completion });
            conversation.Turns[index] = ApplyCompletion(conversation.Turns[index], completion);
            conversation.Header.Info = conversation.Header.Info with { LastActivityUtc = completion.CompletedUtc };
            SaveHeader(id, conversation.Header);
            return Task.CompletedTask;
        }
    }

    /// <summary>Locates the conversation holding a given turn: in the cache first, then by reading headers.</summary>
    private (string Id, Conversation Conversation, int Index)? FindTurn(Guid turnId)
    {
        foreach (var (id, conversation) in _cache)
        {
            var index = conversation.Turns.FindIndex(t => t.Id == turnId);
            if (index >= 0) return (id, conversation, index);
        }
        foreach (var id in EnumerateHeaderIds())
        {
            if (_cache.ContainsKey(id)) continue;      // already checked above
            var conversation = Load(id);
            if (conversation == null) continue;
            var index = conversation.Turns.FindIndex(t => t.Id == turnId);
            if (index >= 0) return (id, conversation, index);
        }
        return null;
    }

    // ── Mutations on the header ──────────────────────────────────────

    public Task DeleteAsync(string conversationId, CancellationToken ct = default)
    {
        // Deletion takes the gate as a cleanup write, so a deleted task's files can still go.
        using var _ = _ownership.Write(conversationId, cleanup: true);
        lock (_gate)
        {
            _cache.Remove(conversationId);
            var header = HeaderPathFor(conversationId);
            // The header goes first. Listing enumerates headers only, so a journal left behind by
            // a failed delete never shows as a session.
            if (File.Exists(header)) File.Delete(header);
            var journal = JournalPathFor(conversationId);
            if (File.Exists(journal)) File.Delete(journal);
            return Task.CompletedTask;
        }
    }
    internal Task ImportForkAsync(string id, string title, IReadOnlyList<ChatTurnInfo> turns, CancellationToken ct)
    {
        using var _ = _ownership.Write(id);
        lock (_gate)
        {
            // A fork never merges into or overwrites an existing conversation.
            if (ReadHeader(id) != null) throw new InvalidOperationException("Fork destination already exists.");
            var conversation = Create(id, title, null);
            foreach (var turn in turns)
            {
                ct.ThrowIfCancellationRequested();
                // Fresh ids keep forked turns from matching the source's turns in FindTurn, which
                // would otherwise find whichever conversation it reaches first. Sequence is kept
                // from the source, and metadata is dropped.
                var copy = turn with { Id = Guid.NewGuid(), ConversationId = id, MetadataJson = null };
                AppendJournalLine(id, new JournalEntry { Turn = copy });
                conversation.Turns.Add(copy);
            }
            return Task.CompletedTask;
        }
    }
    public Task RenameAsync(string conversationId, string title, CancellationToken ct = default)
        => MutateHeader(conversationId, header => header.Info = header.Info with { Title = title });

    public Task SetPinnedAsync(string conversationId, bool isPinned, CancellationToken ct = default)
        => MutateHeader(conversationId, header => header.Info = header.Info with { IsPinned = isPinned });

    /// <summary>Patch semantics: null deletes, other values replace.</summary>
    public Task UpdateStateAsync(string conversationId, IReadOnlyDictionary<string, object?> stateUpdates, CancellationToken ct = default)
        => MutateHeader(conversationId, header =>
        {
            foreach (var (key, value) in stateUpdates)
            {
                if (value == null) header.State.Remove(key);
                else header.State[key] = JsonSerializer.SerializeToElement(value);
            }
        });

    public Task<IReadOnlyDictionary<string, object?>> GetStateAsync(string conversationId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var header = _cache.TryGetValue(conversationId, out var conversation) ? conversation.Header : ReadHeader(conversationId);
            var state = new Dictionary<string, object?>();
            if (header != null)
                foreach (var (key, value) in header.State)
                    state[key] = value;
            return Task.FromResult<IReadOnlyDictionary<string, object?>>(state);
        }
    }

    private Task MutateHeader(string conversationId, Action<Header> change)
    {
        using var _ = BeginWrite(conversationId);
        lock (_gate)
        {
            var conversation = Load(conversationId);
            // A missing conversation is left missing. Rename, pin and state updates never create
            // one.
            if (conversation != null)
            {
                change(conversation.Header);
                SaveHeader(conversationId, conversation.Header);
            }
            return Task.CompletedTask;
        }
    }

    // ── Storage ──────────────────────────────────────────────────────

    private Conversation Create(string conversationId, string title, Guid? profileId)
    {
        var header = new Header
        {
            Info = new ChatConversationInfo(conversationId, title, profileId, DateTime.UtcNow, DateTime.UtcNow, false)
        };
        var conversation = new Conversation(header, new List<ChatTurnInfo>());
        // Cache before saving, so the conversation is reachable in memory even if the header write
        // throws.
        _cache[conversationId] = conversation;
        SaveHeader(conversationId, header);
        return conversation;
    }

    private static void ValidateId(string conversationId)
        => StorageIds.Validate(conversationId, nameof(conversationId));

    private string HeaderPathFor(string conversationId)
    {
        // Every path is built from an id that has passed the id check. The id becomes the file
        // name directly.
        ValidateId(conversationId);
        return Path.Combine(_directory, conversationId + HeaderExtension);
    }

    private string JournalPathFor(string conversationId)
    {
        ValidateId(conversationId);
        return Path.Combine(_directory, conversationId + JournalExtension);
    }

    /// <summary>Every conversation id present on disk, from headers only — no journal line is
    /// opened, which is what keeps the recent-session picker O(1) per saved session.
    /// A file whose name is not a valid conversation id is skipped and logged once per file name:
    /// it is not a session, and listing it would only produce an entry nothing can resume.</summary>
    private IEnumerable<string> EnumerateHeaderIds()
    {
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
        {
            // The search pattern is not relied on alone. The extension is compared exactly, so
            // journal files never count as headers.
            if (!string.Equals(Path.GetExtension(file), HeaderExtension, StringComparison.OrdinalIgnoreCase)) continue;
            var id = Path.GetFileNameWithoutExtension(file);
            // The directory-level index (index.json, beside the conversations) is
            // not a conversation either.
            if (id == "index") continue;
            if (!StorageIds.IsValid(id))
            {
                // Each stray name is logged once per store instance, not once per listing.
                if (_reportedStrayFiles.Add(Path.GetFileName(file)))
                    _logger.LogInformation("Skipping {File} in the sessions folder: its name is not a valid conversation id.", Path.GetFileName(file));
                continue;
            }
            yield return id;
        }
    }

    private Header? ReadHeader(string conversationId)
    {
        var path = HeaderPathFor(conversationId);
        if (!File.Exists(path)) return null;
        try
        {
            var header = JsonSerializer.Deserialize(File.ReadAllText(path), HeaderJsonContext.Default.Header);
            // A header that parses but has no info is treated as missing, not as an empty session.
            return header?.Info == null ? null : header;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads the conversation record for the picker without deserializing its turns.
    /// Only the <c>info</c> member is deserialized when the header is in the shape the projection
    /// is built on: an object whose <c>state</c> is an empty object and whose <c>turns</c> is null.
    /// <para>A header that is not an object, or holds one of these properties in another shape or
    /// twice, is handed to the full parser instead of being skipped.</para></summary>
    private ChatConversationInfo? ReadListingInfo(string conversationId)
    {
        var path = HeaderPathFor(conversationId);
        if (!File.Exists(path)) return null;
        try
        {
            var content = File.ReadAllText(path);
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return JsonSerializer.Deserialize(content, HeaderJsonContext.Default.Header)?.Info;

            JsonElement info = default;
            int seen = 0;
            var wellFormed = true;
            foreach (var property in root.EnumerateObject())
            {
                int field;
                if (property.Name.Equals("info", StringComparison.OrdinalIgnoreCase)) field = 1;
                else if (property.Name.Equals("state", StringComparison.OrdinalIgnoreCase)) field = 2;
                else if (property.Name.Equals("turns", StringComparison.OrdinalIgnoreCase)) field = 4;
                else continue;

                // Flags 1, 2 and 4 mark info, state and turns. A name seen twice, in any letter
                // case, sends the file to the full parser.
                if ((seen & field) != 0) wellFormed = false;   // a document with the property twice does not say what it is
                seen |= field;
                switch (field)
                {
                    case 1: info = property.Value; break;
                    // Only an empty state object is projectable; any other state goes to the full parser.
                    case 2: wellFormed &= property.Value.ValueKind == JsonValueKind.Object && !property.Value.EnumerateObject().Any(); break;
                    // Migrated headers carry null turns; a header that still holds turns goes to the full parser.
                    default: wellFormed &= property.Value.ValueKind == JsonValueKind.Null; break;
                }
            }
            if (!wellFormed) return JsonSerializer.Deserialize(content, HeaderJsonContext.Default.Header)?.Info;

            // Without an info member there is nothing to list, matching ReadHeader, which treats a
            // header without info as absent.
            return info.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                ? null // No info object: nothing to list.
                : JsonSerializer.Deserialize(info, ListingJsonContext.Default.ChatConversationInfo);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private Conversation? Load(string conversationId)
    {
        // A cached conversation is returned without rereading disk. Changes from other processes
        // show up only after Invalidate drops it.
        if (_cache.TryGetValue(conversationId, out var cached)) return cached;
        var header = ReadHeader(conversationId);
        if (header == null) return null;
        var turns = ReadJournal(conversationId);
        // Pre-journal conversations keep their turns in the header. Migrate them exactly
        // once under the write gate, by copying the existing durable turn — never by
        // regenerating an id that another tab may already have observed.
        if (header.Turns is { Count: > 0 })
        {
            using var _ = _ownership.Write(conversationId);
            var known = turns.Select(t => t.Id).ToHashSet();
            foreach (var turn in header.Turns)
            {
                if (turn != null && known.Add(turn.Id))
                {
                    AppendJournalLine(conversationId, new JournalEntry { Turn = turn });
                    turns.Add(turn);
                }
            }
            // Migrated header turns are appended after the journal's own turns, so restore
            // Sequence order.
            turns.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            // Clearing turns before saving means the migration runs once. The next load finds no
            // header turns, and the journal already holds them.
            header.Turns = null;
            SaveHeader(conversationId, header);
        }
        // Turns live only in the journal once loaded. With turns left null here, no later
        // SaveHeader writes them back into the header.
        header.Turns = null;
        var conversation = new Conversation(header, turns);
        _cache[conversationId] = conversation;
        return conversation;
    }

    /// <summary>Folds the journal into turn records: <c>turn</c> lines append, <c>completion</c>
    /// lines merge into the turn they name. A completion with no matching turn — possible only
    /// if a line was lost to a crash mid-append — is dropped rather than inventing a turn.</summary>
    private List<ChatTurnInfo> ReadJournal(string conversationId)
    {
        var turns = new List<ChatTurnInfo>();
        var path = JournalPathFor(conversationId);
        if (!File.Exists(path)) return turns;
        foreach (var line in File.ReadLines(path))
        {
            // Blank lines are skipped rather than counted as torn.
            if (string.IsNullOrWhiteSpace(line)) continue;
            JournalEntry? entry;
            try { entry = JsonSerializer.Deserialize<JournalEntry>(line, Json); }
            catch (JsonException) { continue; } // a torn final line from a crash mid-append
            if (entry?.Turn is { } turn)
            {
                // A turn can reach the journal twice. Id is the turn's identity and is carried by
                // both writes, so the duplicate is recognisable — counting it twice would put one
                // exchange in the transcript twice. A turn without an id is dropped.
                if (turn.Id == Guid.Empty || turns.Any(t => t.Id == turn.Id)) continue;
                turns.Add(turn);
            }
            else if (entry?.Completion is { } completion)
            {
                var at = turns.FindIndex(t => t.Id == completion.TurnId);
                // Completions are applied in file order, so when a turn was completed more than
                // once the last line wins.
                if (at >= 0) turns[at] = ApplyCompletion(turns[at], completion);
            }
        }
        return turns;
    }

    /// <summary>
    /// Every completion field replaces the turn's value, nulls included, so a completion without
    /// reasoning or metadata clears them.
    /// </summary>
    private static ChatTurnInfo ApplyCompletion(ChatTurnInfo turn, TurnCompletion completion) => turn with
    {
        AssistantText = completion.AssistantText,
        ProfileId = completion.ProfileId,
        CompletedUtc = completion.CompletedUtc,
        ReasoningContent = completion.ReasoningContent,
        MetadataJson = completion.MetadataJson,
    };
}
