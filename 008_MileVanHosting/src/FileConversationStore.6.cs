using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using SydeTor.Abstractions.Storage;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.History;

namespace MileVan.Hosting;

/// <summary>
/// A conversation store that keeps each conversation in its own file instead of one shared index.
///
/// Every Swarm-built app eventually grows a bespoke <c>*FileConversationStore</c>, because a single
/// catalogue file cannot survive two conversations being written at once, and because keeping a turn
/// usually costs rewriting the whole history. This one exists so MileVan does not need another.
///
/// Layout under <c>~/.milevan/sessions/</c>:
/// <list type="bullet">
///   <item><description><c>{id}.json</c> — the conversation itself: title, profile, flags, and any extension state a caller persisted.</description></item>
///   <item><description><c>{id}.turns.jsonl</c> — a journal, one turn or completion per line, appended as it happens.</description></item>
/// </list>
///
/// A turn is two journal lines: the user turn is written the moment the prompt is submitted, and the
/// assistant part is its own line, correlated by <see cref="TurnCompletion.TurnId"/>. Separating them
/// is what keeps the prompt on disk if the process dies mid-response, which was the whole point of
/// writing every prompt out distinctly instead of only keeping the model's answer.
/// </summary>
public sealed class FileConversationStore : IConversationStore
{
	private const string HeaderExtension = ".json";
	private const string JournalExtension = ".turns.jsonl";

	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		// Null fields (an unfinished turn, a conversation with no profile) are noise in a record a
		// human may be reading.
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	private readonly string _directory;
	private readonly ILogger _logger;
	private readonly object _gate = new();
	private readonly Dictionary<string, Conversation> _cache = new();
	private readonly HashSet<string> _reportedStrayFiles = new(StringComparer.OrdinalIgnoreCase);

	public FileConversationStore(MileVanDataPaths paths, ILogger<FileConversationStore>? logger = null)
	{
		_directory = paths.SessionsDirectory;
		_logger = logger ?? NullLogger<FileConversationStore>.Instance;
		Directory.CreateDirectory(_directory);
	}

	public Task<ChatConversationInfo> CreateAsync(Guid? profileId = null, CancellationToken ct = default) =>
		GetOrCreateAsync(Guid.NewGuid().ToString("N"), "Untitled", profileId, ct);

	public Task<ChatConversationInfo> GetOrCreateAsync(
		string conversationId,
		string title,
		Guid? profileId = null,
		CancellationToken ct = default)
	{
		lock (_gate)
		{
			// If a header already exists, the title and profile passed in are ignored.
			var conversation = Load(conversationId) ?? Create(conversationId, title, profileId);
			return Task.FromResult(conversation.Header.Info);
		}
	}

	public Task<ChatConversationInfo?> GetAsync(string conversationId, CancellationToken ct = default)
	{
		lock (_gate)
		{
			if (_cache.TryGetValue(conversationId, out var cached))
			{
				return Task.FromResult<ChatConversationInfo?>(cached.Header.Info);
			}

			// An id that is not cached is read from its header only, so the journal is not opened
			// just to return the info.
			return Task.FromResult(ReadHeader(conversationId)?.Info);
		}
	}

	public Task<IReadOnlyList<ChatConversationInfo>> ListRecentAsync(int take = 25, CancellationToken ct = default)
	{
		lock (_gate)
		{
			var infos = new List<ChatConversationInfo>();
			foreach (var id in EnumerateHeaderIds())
			{
				// Cached headers are used first because they may hold changes newer than what was
				// last read from disk.
				var info = _cache.TryGetValue(id, out var cached) ? cached.Header.Info : ReadHeader(id)?.Info;
				if (info is not null)
				{
					infos.Add(info);
				}
			}

			// The header's last-activity stamp is the cheap way to find the winner; reading the journal
			// here would mean opening every conversation just to build a picker.
			return Task.FromResult<IReadOnlyList<ChatConversationInfo>>(
				infos.OrderByDescending(c => c.LastActivityUtc).Take(take).ToList());
		}
	}

	public async Task<string?> GetLatestIdAsync(CancellationToken ct = default) =>
		(await ListRecentAsync(1, ct).ConfigureAwait(false)).FirstOrDefault()?.Id;

	public Task<IReadOnlyList<ChatConversationSearchResult>> SearchAsync(
		string query,
		int take = 50,
		CancellationToken ct = default)
	{
		lock (_gate)
		{
			var documents = new List<HistorySessionDocument>();
			var infos = new Dictionary<string, ChatConversationInfo>(StringComparer.Ordinal);
			foreach (var id in EnumerateHeaderIds())
			{
				ct.ThrowIfCancellationRequested();
				var conversation = Load(id);
				if (conversation is null)
				{
					continue;
				}

				var info = conversation.Header.Info;
				infos[info.Id] = info;
				documents.Add(new HistorySessionDocument(
					info.Id,
					info.Title,
					ProjectPath: "",
					StartedUtc: info.CreatedUtc,
					LastActivityUtc: info.LastActivityUtc,
					Turns: conversation.Turns
						.Select(t => new HistoryTurn(
							t.Id,
							t.UserText,
							t.AssistantText,
							t.CreatedUtc,
							t.CompletedUtc,
							t.IsContinuation))
						.ToList()));
			}

			// A null query is searched as an empty string. The search also matches assistant
			// responses, not only prompts.
			var searchOptions = new HistorySearchOptions(query ?? "") { IncludeResponses = true };
			var results = ConversationSearch.Search(documents, searchOptions, take)
				.Select(r => new ChatConversationSearchResult(infos[r.Session.Id], r.Preview, r.TurnId))
				.ToList();

			return Task.FromResult<IReadOnlyList<ChatConversationSearchResult>>(results);
		}
	}

	public Task<IReadOnlyList<ChatTurnInfo>> LoadTurnsAsync(string conversationId, CancellationToken ct = default)
	{
		lock (_gate)
		{
			var conversation = Load(conversationId);
			return Task.FromResult<IReadOnlyList<ChatTurnInfo>>(conversation?.Turns.ToList() ?? new List<ChatTurnInfo>());
		}
	}

	public Task<ChatTurnInfo> AppendUserTurnAsync(
		string conversationId,
		string userText,
		IReadOnlyList<TurnImageAttachment>? images = null,
		IReadOnlyList<TurnFileAttachment>? files = null,
		CancellationToken ct = default) =>
		Append(conversationId, userText, images, files, isContinuation: false);

	public Task<ChatTurnInfo> AppendContinuationTurnAsync(
		string conversationId,
		string continuationPrompt,
		CancellationToken ct = default) =>
		Append(conversationId, continuationPrompt, images: null, files: null, isContinuation: true);

	private Task<ChatTurnInfo> Append(
		string conversationId,
		string userText,
		IReadOnlyList<TurnImageAttachment>? images,
		IReadOnlyList<TurnFileAttachment>? files,
		bool isContinuation)
	{
		lock (_gate)
		{
			// Appending to an unknown id creates the conversation with the title "Untitled"
			// instead of failing.
			var conversation = Load(conversationId) ?? Create(conversationId, "Untitled", profileId: null);
			var turn = new ChatTurnInfo(
				Id: Guid.NewGuid(),
				ConversationId: conversationId,
				Sequence: conversation.Turns.Count,
				UserText: userText,
				AssistantText: null,
				ProfileId: null,
				ProfilePath: null,
				CreatedUtc: DateTime.UtcNow,
				CompletedUtc: null,
				ContinuationLineageId: null,
				ParentConversationId: null,
				ParentTurnId: null,
				ForkSequenceIndex: null,
				Images: images,
				Files: files,
				IsContinuation: isContinuation);

			// The prompt is flushed to disk before the model is ever asked. If the process dies while it
			// is thinking, the question survives, which is the whole reason this is two lines and not one.
			AppendJournalLine(conversationId, new JournalEntry { Turn = turn });

			conversation.Turns.Add(turn);
			conversation.Header.Info = conversation.Header.Info with { LastActivityUtc = DateTime.UtcNow };
			SaveHeader(conversationId, conversation.Header);
			return Task.FromResult(turn);
		}
	}

	public Task CompleteAssistantTurnAsync(
		Guid turnId,
		string assistantText,
		Guid? profileId,
		TimeSpan duration,
		string? reasoningContent = null,
		CancellationToken ct = default,
		string? metadataJson = null)
	{
		lock (_gate)
		{
			var found = FindTurn(turnId);
			if (found is null)
			{
				// An unknown turn id is ignored silently, for example a turn whose conversation
				// was deleted while the answer was being written.
				return Task.CompletedTask;
			}

			var (conversationId, conversation, index) = found.Value;
			var completion = new TurnCompletion(
				turnId, assistantText, profileId, DateTime.UtcNow, reasoningContent, metadataJson, duration);

			// The completion is journaled before the cached turn is replaced. A failed write
			// therefore leaves memory showing the turn as unfinished, the same as it will read
			// back after a restart.
			AppendJournalLine(conversationId, new JournalEntry { Completion = completion });

			conversation.Turns[index] = ApplyCompletion(conversation.Turns[index], completion);
			conversation.Header.Info = conversation.Header.Info with { LastActivityUtc = completion.CompletedUtc };
			SaveHeader(conversationId, conversation.Header);
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// Finds the conversation a turn belongs to. Only the turn id is handed back, and the conversation
	/// may not be cached yet, so the headers on disk are scanned as a fallback.
	/// </summary>
	private (string ConversationId, Conversation Conversation, int Index)? FindTurn(Guid turnId)
	{
		// Turns in memory are searched first. Only conversations not already cached are then
		// loaded from disk, and each one loaded stays in the cache.
		foreach (var (id, conversation) in _cache)
		{
			var index = conversation.Turns.FindIndex(t => t.Id == turnId);
			if (index >= 0)
			{
				return (id, conversation, index);
			}
		}

		foreach (var id in EnumerateHeaderIds())
		{
			if (_cache.ContainsKey(id))
			{
				continue;
			}
			var conversation = Load(id);
			if (conversation is null)
			{
				continue;
			}
			var index = conversation.Turns.FindIndex(t => t.Id == turnId);
			if (index >= 0)
			{
				return (id, conversation, index);
			}
		}
		return null;
	}

	public Task DeleteAsync(string conversationId, CancellationToken ct = default)
	{
		lock (_gate)
		{
			// The entry is removed from the cache first, so a later Load cannot return a
			// conversation whose files are gone.
			_cache.Remove(conversationId);
			var headerPath = HeaderPathFor(conversationId);
			if (File.Exists(headerPath))
			{
				File.Delete(headerPath);
			}

			var journalPath = JournalPathFor(conversationId);
			if (File.Exists(journalPath))
			{
				File.Delete(journalPath);
			}
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// Writes a fork's copied transcript as one header plus one journal line per turn, which is what
	/// every conversation in this store is made of anyway.
	///
	/// Going through <see cref="AppendUserTurnAsync"/>/<see cref="CompleteAssistantTurnAsync"/> instead
	/// would cost an <c>AppendJournalLine</c> and a <c>SaveHeader</c> per turn; here the header is
	/// written once.
	/// </summary>
	internal Task ImportForkAsync(
		string id,
		string title,
		IReadOnlyList<ChatTurnInfo> turns,
		CancellationToken ct)
	{
		lock (_gate)
		{
			// This checks the header file on disk, not the cache. Create would otherwise replace
			// an existing conversation and add lines to its journal.
			if (ReadHeader(id) is not null)
			{
				throw new InvalidOperationException("Fork destination already exists.");
			}

			var conversation = Create(id, title, profileId: null);
			foreach (var source in turns)
			{
				ct.ThrowIfCancellationRequested();
				// Every copied turn gets a new id so it cannot clash with its source in FindTurn.
				// MetadataJson is dropped, and the fork's header is saved once, with its creation
				// time.
				var copy = source with { Id = Guid.NewGuid(), ConversationId = id, MetadataJson = null };
				AppendJournalLine(id, new JournalEntry { Turn = copy });
				conversation.Turns.Add(copy);
			}
		}

		return Task.CompletedTask;
	}

	public Task RenameAsync(string conversationId, string title, CancellationToken ct = default)
	{
		return MutateHeader(conversationId, header => header.Info = header.Info with { Title = title });
	}

	public Task SetPinnedAsync(string conversationId, bool isPinned, CancellationToken ct = default)
	{
		return MutateHeader(conversationId, header => header.Info = header.Info with { IsPinned = isPinned });
	}

	public Task UpdateStateAsync(
		string conversationId,
		IReadOnlyDictionary<string, object?> stateUpdates,
		CancellationToken ct = default)
	{
		return MutateHeader(conversationId, header =>
		{
			foreach (var (key, value) in stateUpdates)
			{
				if (value is null)
				{
					header.State.Remove(key);
					continue;
				}

				// Values are stored as JsonElement, so GetStateAsync returns JsonElement values
				// and not the original CLR types. A null value removes the key.
				header.State[key] = JsonSerializer.SerializeToElement(value);
			}
		});
	}

	public Task<IReadOnlyDictionary<string, object?>> GetStateAsync(string conversationId, CancellationToken ct = default)
	{
		lock (_gate)
		{
			// A conversation that does not exist returns an empty dictionary rather than null.
			var header = _cache.TryGetValue(conversationId, out var cached) ? cached.Header : ReadHeader(conversationId);
			var result = new Dictionary<string, object?>();
			if (header is not null)
			{
				foreach (var (key, value) in header.State)
				{
					result[key] = value;
				}
			}

			return Task.FromResult<IReadOnlyDictionary<string, object?>>(result);
		}
	}

	private Task MutateHeader(string conversationId, Action<Header> change)
	{
		lock (_gate)
		{
			// An id with no header is a no-op. Rename, pin and state updates never create a
			// conversation.
			var conversation = Load(conversationId);
			if (conversation is not null)
			{
				change(conversation.Header);
				SaveHeader(conversationId, conversation.Header);
			}
		}
		return Task.CompletedTask;
	}

	// ---------- per-conversation storage ----------

	private Conversation Create(string conversationId, string title, Guid? profileId)
	{
		var header = new Header
		{
			Info = new ChatConversationInfo(conversationId, title, profileId, DateTime.UtcNow, DateTime.UtcNow),
		};

		var conversation = new Conversation(header, []);
		// The new conversation is cached before its header is saved. If the save throws, the cache
		// still holds a conversation that has no file.
		_cache[conversationId] = conversation;
		SaveHeader(conversationId, header);
		return conversation;
	}

	/// <summary>
	/// Rejects ids before they reach <c>Path.Combine</c>, so an id such as <c>../header</c> can never
	/// point outside <see cref="MileVanDataPaths.SessionsDirectory"/>.
	/// </summary>
	private static void ValidateId(string conversationId) =>
		StorageIds.Validate(conversationId, nameof(conversationId));

	private string HeaderPathFor(string conversationId)
	{
		ValidateId(conversationId);
		return Path.Combine(_directory, conversationId + HeaderExtension);
	}

	private string JournalPathFor(string conversationId)
	{
		ValidateId(conversationId);
		return Path.Combine(_directory, conversationId + JournalExtension);
	}

	/// <summary>
	/// Walks the headers directly rather than asking a database which files exist.
	///
	/// A conversation's existence is its file, full stop, and the directory is small enough that reading
	/// it is cheaper than keeping a catalogue in step with it, which is exactly what a per-conversation
	/// layout exists to avoid.
	/// </summary>
	private IEnumerable<string> EnumerateHeaderIds()
	{
		// The "*.json" pattern can match more than the ".json" extension (for example ".jsonl"
		// files on Windows), so the extension is checked again below. The ".turns" part of a
		// journal name stays in the file name, which keeps journals out of the ids.
		foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
		{
			if (!string.Equals(Path.GetExtension(path), HeaderExtension, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			var name = Path.GetFileNameWithoutExtension(path);

			// An old single-file index must not surface as an empty conversation.
			if (name == "index")
			{
				continue;
			}

			// Names that are not valid ids would fail ValidateId in HeaderPathFor, so they are
			// filtered out here before any path is built.
			if (!StorageIds.IsValid(name))
			{
				// Never surfaced as an empty conversation, but the skip is logged once per file rather
				// than on every listing, and SearchAsync loads every file.
				if (_reportedStrayFiles.Add(Path.GetFileName(path)))
				{
					_logger.LogInformation(
						"Skipping {File} in the sessions folder: its name is not a valid conversation id.",
						Path.GetFileName(path));
				}
				continue;
			}
			yield return name;
		}
	}

	private Header? ReadHeader(string conversationId)
	{
		var path = HeaderPathFor(conversationId);
		if (!File.Exists(path))
		{
			return null;
		}

		try
		{
			var header = JsonSerializer.Deserialize<Header>(File.ReadAllText(path), Json);
			// A header that parses but has no Info is treated as missing, the same as a file that
			// will not parse.
			return header?.Info is null ? null : header;
		}
		catch (JsonException)
		{
			// One file that will not parse must not take the whole list down with it.
			return null;
		}
	}

	private Conversation? Load(string conversationId)
	{
		// A cached conversation is returned as it is, without reading the disk again. Files
		// changed by another process after the load are not seen.
		if (_cache.TryGetValue(conversationId, out var cached))
		{
			return cached;
		}

		var header = ReadHeader(conversationId);
		if (header is null)
		{
			return null;
		}

		var turns = ReadJournal(conversationId);
		// Headers written before the journal existed carry their turns inline. Those turns are
		// appended to the journal only if their id is not already there, so the journaled copy of
		// a turn is kept. The list is then re-sorted by Sequence, and the header is re-saved
		// without turns so this runs once per conversation.
		if (header.Turns is { Count: > 0 })
		{
			// Lossless migration: conversations written before the journal existed carry their turns in
			// the header. The journal wins on a conflict, because it is the newer of the two records.
			var journalIds = turns.Select(t => t.Id).ToHashSet();
			foreach (var legacy in header.Turns)
			{
				if (legacy is not null && journalIds.Add(legacy.Id))
				{
					AppendJournalLine(conversationId, new JournalEntry { Turn = legacy });
					turns.Add(legacy);
				}
			}
			turns.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
			header.Turns = null;
			SaveHeader(conversationId, header);
		}

		// The legacy list is cleared even when it was empty or null, so a cached header never
		// carries turns back out through SaveHeader.
		header.Turns = null;
		var conversation = new Conversation(header, turns);
		_cache[conversationId] = conversation;
		return conversation;
	}

	private List<ChatTurnInfo> ReadJournal(string conversationId)
	{
		var turns = new List<ChatTurnInfo>();
		var path = JournalPathFor(conversationId);
		if (!File.Exists(path))
		{
			return turns;
		}

		foreach (var raw in File.ReadLines(path))
		{
			if (string.IsNullOrWhiteSpace(raw))
			{
				continue;
			}

			JournalEntry? entry;
			// A line that will not parse is skipped and reading goes on, so one bad line costs
			// only itself.
			try
			{
				entry = JsonSerializer.Deserialize<JournalEntry>(raw, Json);
			}
			catch (JsonException)
			{
				// A torn final line from a crash mid-write is expected and must not lose everything
				// journaled before it.
				continue;
			}

			if (entry?.Turn is { } turn)
			{
				// A turn id seen twice keeps its first line. A line whose id is Guid.Empty is
				// ignored, so the completion that points to it is dropped too.
				if (turn.Id != Guid.Empty && !turns.Any(t => t.Id == turn.Id))
				{
					turns.Add(turn);
				}
				continue;
			}

			if (entry?.Completion is { } completion)
			{
				// A completion whose turn line was torn or never written finds no index and is
				// skipped. The turn it names stays unfinished instead of failing the read.
				var index = turns.FindIndex(t => t.Id == completion.TurnId);
				if (index >= 0)
				{
					turns[index] = ApplyCompletion(turns[index], completion);
				}
			}
		}

		return turns;
	}

	private static ChatTurnInfo ApplyCompletion(ChatTurnInfo turn, TurnCompletion completion) =>
		turn with
		{
			AssistantText = completion.AssistantText,
			ProfileId = completion.ProfileId,
			CompletedUtc = completion.CompletedUtc,
			ReasoningContent = completion.ReasoningContent,
			MetadataJson = completion.MetadataJson,
		};

	private void AppendJournalLine(string conversationId, JournalEntry entry)
	{
		// The writer is opened and disposed for each line, which flushes the line to the file
		// before the method returns.
		using var writer = new StreamWriter(JournalPathFor(conversationId), append: true);
		writer.WriteLine(JsonSerializer.Serialize(entry, Json));
	}

	private void SaveHeader(string conversationId, Header header)
	{
		var path = HeaderPathFor(conversationId);
		// The header is written to a temp file and then moved over the real one. A crash mid-write
		// therefore leaves either the old header or the new one, never a half-written file.
		var tmp = path + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(header, Json));

		// On Windows the move fails with "another process is using this file" when an Explorer pane,
		// Dropbox, Backup and Sync or a virus scanner has the header open for a moment right then.
		// File.Move(overwrite) is a straight replace, so retrying past a transient lock is safe.
		TransientFileLock.Retry(() => File.Move(tmp, path, overwrite: true));
	}

	/// <summary>
	/// The conversation plus its journal in memory, kept in the cache once loaded.
	/// </summary>
	private sealed record Conversation(Header Header, List<ChatTurnInfo> Turns);

	/// <summary>
	/// Everything about a conversation except its turns, which live in the journal beside it.
	/// </summary>
	private sealed class Header
	{
		public ChatConversationInfo Info { get; set; } = null!;

		/// <summary>
		/// Only populated when migrating a conversation written by the single-file version of this
		/// store. Its turns are moved into the journal on the next load and this field is cleared, so
		/// it is never written to again.
		/// </summary>
		public List<ChatTurnInfo>? Turns { get; set; }

		/// <summary>
		/// Keyed bag of host-defined state, kept as raw JSON so this store never has to know its shape.
		/// </summary>
		public Dictionary<string, JsonElement> State { get; set; } = new();
	}

	/// <summary>
	/// One journal line: exactly one of the two fields is set.
	/// </summary>
	private sealed class JournalEntry
	{
		public ChatTurnInfo? Turn { get; set; }
		public TurnCompletion? Completion { get; set; }
	}

	private sealed record TurnCompletion(
		Guid TurnId,
		string AssistantText,
		Guid? ProfileId,
		DateTime CompletedUtc,
		string? ReasoningContent,
		string? MetadataJson,
		TimeSpan Duration);
}
