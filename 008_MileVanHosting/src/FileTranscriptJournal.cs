/*
 * Keeps a per-conversation display transcript as a JSON-lines file in a "presentation" folder
 * under the sessions directory, with one serialized row per entry. Writers append rows, and
 * AppendClear replaces the whole file with a single clear marker by writing a temp file and moving
 * it into place. Load replays the rows in file order. A clear marker drops everything read so far,
 * and a row whose Id was already seen replaces the earlier version but keeps its first position.
 * Every file operation takes one shared lock on the instance and builds its path through PathFor,
 * which validates the conversation id. The private Line class is the flat row shape that every
 * entry subtype is mapped to and rebuilt from.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.Storage;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Files;
using SydeTor.Skills.Models;

namespace MileVan.Hosting;

/// <summary>Durable presentation transcript. This is not agent memory.</summary>
public sealed partial class FileTranscriptJournal
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. Null properties are
    /// skipped, so the defaults that From maps to null take no space in a row.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Keep permission levels aligned with the durable skill-preference
        // JSON instead of serializing transcript rows as brittle integers.
        Converters = { new JsonStringEnumConverter() },
    };
    private readonly string _directory;
    /// <summary>
    /// One lock for all conversations in this instance, so appends, clears, loads and deletes never
    /// interleave within it. It does not coordinate with other instances or processes.
    /// </summary>
    private readonly object _gate = new();
    private readonly MileVanDataPaths _paths;

    public FileTranscriptJournal(MileVanDataPaths paths)
    {
        _paths = paths;
        // All files live in this one folder and are named after the conversation id. The folder is
        // created up front because opening a StreamWriter creates a missing file but not a missing
        // directory.
        _directory = Path.Combine(paths.SessionsDirectory, "presentation");
        Directory.CreateDirectory(_directory);
    }

    /// <summary>
    /// This still goes through PathFor, so an invalid id is handled by StorageIds.Validate before
    /// any file check is made.
    /// </summary>
    public bool Exists(string conversationId)
    {
        lock (_gate) return File.Exists(PathFor(conversationId));
    }

    /// <summary>
    /// Without indentation, System.Text.Json escapes newlines inside strings, so each entry becomes
    /// exactly one physical line. AppendLines depends on that.
    /// </summary>
    public static string Serialize(TranscriptEntry entry) =>
        JsonSerializer.Serialize(Line.From(entry), Json);

    public void Append(string conversationId, TranscriptEntry entry) =>
        AppendLines(conversationId, [Serialize(entry)]);

    /// <summary>
    /// The collection expression serializes every entry before the lock is taken. If one entry
    /// throws NotSupportedException, nothing from this batch is written.
    /// </summary>
    public void AppendRange(string conversationId, IEnumerable<TranscriptEntry> entries) =>
        AppendLines(conversationId, [.. entries.Select(Serialize)]);

    public void AppendLines(string conversationId, IReadOnlyList<string> lines)
    {
        // Returning early means an empty batch never opens the file, so it cannot create an empty
        // file that would make Exists report true.
        if (lines.Count == 0) return;
        lock (_gate)
        {
            // The file is opened in append mode, which creates it if it is missing, and it is
            // reopened on every call. Disposing the writer flushes the rows before the lock is
            // released.
            using var stream = new StreamWriter(PathFor(conversationId), append: true);
            foreach (var line in lines) stream.WriteLine(line);
        }
    }

    /// <summary>
    /// Despite the name, this discards every earlier row. The file is left holding only the clear
    /// marker, which carries the message count that Load reports as the clear count.
    /// </summary>
    public void AppendClear(string conversationId, int transcriptMessageCount)
    {
        var clear = new Line
        {
            Kind = LineKind.Clear,
            Id = Guid.NewGuid().ToString("N"),
            AtUtc = DateTime.UtcNow,
            TranscriptMessageCount = transcriptMessageCount,
        };
        // The Id is 32 hex digits in the "N" format. The marker has no text fields, so only kind,
        // id, time and count are written.
        var line = JsonSerializer.Serialize(clear, Json);
        lock (_gate)
        {
            var path = PathFor(conversationId);
            // The fixed ".tmp" name is unique to each conversation. The lock keeps two clears in
            // this instance from writing the same temp file at once.
            var temp = path + ".tmp";
            File.WriteAllText(temp, line + Environment.NewLine);
            // Writing the temp file first and then moving it over the target means the journal
            // holds either the old rows or the complete marker, never a half-written file. The
            // move is wrapped in TransientFileLock.Retry.
            TransientFileLock.Retry(() => File.Move(temp, path, overwrite: true));
        }
    }

    public TranscriptJournalContents Load(string conversationId)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            if (!File.Exists(path))
            {
                // A conversation that was never written loads as an empty transcript with a clear
                // count of zero, not as an error.
                return new TranscriptJournalContents([], 0);
            }

            // order records each Id the first time it appears, and byId holds the latest version
            // of that Id. Together they give first-seen order with last-written content.
            var order = new List<string>();
            var byId = new Dictionary<string, TranscriptEntry>(StringComparer.Ordinal);
            var clearCount = 0;
            foreach (var raw in File.ReadLines(path))
            {
                // Blank lines, such as a trailing newline, are skipped before parsing.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                Line? line;
                try { line = JsonSerializer.Deserialize<Line>(raw, Json); }
                // A corrupt trailing row must not destroy the surrounding
                // durable transcript.
                catch (JsonException) { continue; }
                // A row holding the JSON literal null deserializes to null and is ignored.
                if (line is null) continue;
                if (line.Kind == LineKind.Clear)
                {
                    order.Clear();
                    byId.Clear();
                    // A marker that lacks a count counts as 0. If several markers occur, the
                    // largest count wins. For example, markers of 12 and then 7 leave clearCount
                    // at 12.
                    clearCount = Math.Max(
                        clearCount,
                        line.TranscriptMessageCount.GetValueOrDefault());
                    continue;
                }
                // ToEntry returns null for the Clear kind and for rows that lack required fields,
                // so those rows are dropped here instead of raising an error.
                var entry = line.ToEntry();
                if (entry is null || string.IsNullOrEmpty(entry.Id)) continue;
                // Example: rows A (started), B, then A (completed) give order [A, B], and A holds
                // the completed version.
                if (!byId.ContainsKey(entry.Id)) order.Add(entry.Id);
                // Completion is the same transcript entry upgraded in place.
                byId[entry.Id] = entry;
            }
            // The list is built under the lock, so callers get a complete snapshot of the file as
            // it was read.
            return new TranscriptJournalContents(
                [.. order.Select(id => byId[id])],
                clearCount);
        }
    }

    public void Delete(string conversationId)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            // Deleting a conversation that has no file does nothing.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// The id is checked by StorageIds.Validate before it becomes part of a file name. Every public
    /// method that touches disk calls this first.
    /// </summary>
    private string PathFor(string conversationId)
    {
        StorageIds.Validate(conversationId, nameof(conversationId));
        return Path.Combine(_directory, conversationId + ".jsonl");
    }

    /// <summary>
    /// One flat row type for every kind. Only the properties that belong to Kind are filled, and
    /// the rest stay null so the serializer omits them.
    /// </summary>
    private sealed class Line
    {
        public LineKind Kind { get; set; }
        public string Id { get; set; } = string.Empty;
        public DateTime AtUtc { get; set; }
        public string? Text { get; set; }
        public bool? IsContinuation { get; set; }
        public string? Reasoning { get; set; }
        public string? LaneName { get; set; }
        public double? DurationMs { get; set; }
        public string? ToolCallId { get; set; }
        public string? ToolName { get; set; }
        public string? InputJson { get; set; }
        public string? Result { get; set; }
        public ToolCallState? State { get; set; }
        public double? ElapsedMs { get; set; }
        public NoticeKind? NoticeKind { get; set; }
        public string? Details { get; set; }
        public string? RequestId { get; set; }
        public string? Title { get; set; }
        public IReadOnlyList<string>? Permissions { get; set; }
        public bool? Approved { get; set; }
        public string? SkillName { get; set; }
        public string? FunctionName { get; set; }
        public IReadOnlyList<PermissionLevel>? Levels { get; set; }
        public PermissionGrantScope? Scope { get; set; }
        public bool? GrantRevoked { get; set; }
        public int? TranscriptMessageCount { get; set; }
        public IReadOnlyList<CodingAttachment>? Attachments { get; set; }
        public string? CheckpointId { get; set; }
        public string? RepositoryRoot { get; set; }
        public IReadOnlyList<TurnFileChange>? Files { get; set; }
        public bool? HeadMoved { get; set; }
        public bool? Undone { get; set; }
        public string? Question { get; set; }
        public string? QuestionContext { get; set; }
        public IReadOnlyList<QuestionOption>? Options { get; set; }
        public bool? AllowMultiple { get; set; }
        public bool? AllowFreeText { get; set; }
        public string? Answer { get; set; }
        public IReadOnlyList<string>? Selected { get; set; }
        public bool? Answered { get; set; }
        public SideBySideComparisonRecord? Comparison { get; set; }

        /// <summary>
        /// Values that are default are mapped to null so they are left out of the row, and ToEntry
        /// restores them. AllowFreeText is stored inverted: true becomes null and false is written,
        /// which matches ToEntry's default of true. Answered is always written. A tool still
        /// InProgress is saved as Unknown with a fallback result if it has none, so a reload never
        /// shows it as running. Any other subtype throws.
        /// </summary>
        public static Line From(TranscriptEntry entry) => entry switch
        {
            UserEntry user => new()
            {
                Kind = LineKind.User,
                Id = user.Id,
                AtUtc = user.AtUtc,
                Text = user.Text,
                IsContinuation = user.IsContinuation ? true : null,
                Attachments = user.Attachments.Count > 0 ? user.Attachments : null,
            },
            AssistantEntry assistant => new()
            {
                Kind = LineKind.Assistant,
                Id = assistant.Id,
                AtUtc = assistant.AtUtc,
                Text = assistant.Text,
                Reasoning = assistant.Reasoning.Length > 0 ? assistant.Reasoning : null,
                LaneName = assistant.LaneName,
                DurationMs = assistant.Duration?.TotalMilliseconds,
            },
            ToolCallEntry tool => new()
            {
                Kind = LineKind.Tool,
                Id = tool.Id,
                AtUtc = tool.AtUtc,
                ToolCallId = tool.ToolCallId,
                ToolName = tool.ToolName,
                InputJson = tool.InputJson,
                // Runs active at shutdown cannot be reconstructed byte-for-byte,
                // so durably identify the outcome as unknown rather than successful.
                Result = tool.State != ToolCallState.InProgress
                    ? tool.Result
                    : tool.Result ?? "Outcome unknown: no saved result. Inspect the workspace before retrying.",
                State = tool.State == ToolCallState.InProgress
                    ? ToolCallState.Unknown
                    : tool.State,
                ElapsedMs = tool.Elapsed?.TotalMilliseconds,
            },
            NoticeEntry notice => new()
            {
                Kind = LineKind.Notice,
                Id = notice.Id,
                AtUtc = notice.AtUtc,
                NoticeKind = notice.Kind,
                Text = notice.Text,
                Details = notice.Details,
            },
            PermissionEntry permission => new()
            {
                Kind = LineKind.Permission,
                Id = permission.Id,
                AtUtc = permission.AtUtc,
                RequestId = permission.RequestId,
                Title = permission.Title,
                Permissions = permission.Permissions,
                Approved = permission.Approved,
                SkillName = permission.SkillName.Length > 0 ? permission.SkillName : null,
                FunctionName = permission.FunctionName.Length > 0
                    ? permission.FunctionName
                    : null,
                Levels = permission.Levels.Count > 0 ? permission.Levels : null,
                Scope = permission.Scope,
                GrantRevoked = permission.GrantRevoked ? true : null,
            },
            TurnChangesEntry changes => new()
            {
                Kind = LineKind.Changes,
                Id = changes.Id,
                AtUtc = changes.AtUtc,
                CheckpointId = changes.CheckpointId,
                RepositoryRoot = changes.RepositoryRoot,
                Files = changes.Files,
                HeadMoved = changes.HeadMoved ? true : null,
                Undone = changes.Undone ? true : null,
            },
            QuestionEntry question => new()
            {
                Kind = LineKind.Question,
                Id = question.Id,
                AtUtc = question.AtUtc,
                RequestId = question.RequestId,
                Question = question.Question,
                QuestionContext = question.Context,
                Options = question.Options.Count > 0 ? question.Options : null,
                AllowMultiple = question.AllowMultiple ? true : null,
                AllowFreeText = question.AllowFreeText ? null : false,
                Answer = question.Answer,
                Selected = question.Selected.Count > 0 ? question.Selected : null,
                Answered = question.Answered ?? false,
            },
            SideBySideComparisonEntry comparison => new()
            {
                Kind = LineKind.Comparison,
                Id = comparison.Id,
                AtUtc = comparison.AtUtc,
                Comparison = comparison.Comparison,
            },
            _ => throw new NotSupportedException(
                $"Unknown transcript entry {entry.GetType().Name}."),
        };

        public TranscriptEntry? ToEntry()
        {
            // Assistant rows are handled before the switch because their text and reasoning are
            // set through method calls, which an object initializer expression cannot contain.
            if (Kind == LineKind.Assistant)
            {
                // A reloaded assistant entry is never streaming. A stored duration in milliseconds
                // becomes a TimeSpan again, and a missing one stays null.
                var assistant = new AssistantEntry
                {
                    Id = Id,
                    AtUtc = AtUtc,
                    IsStreaming = false,
                    LaneName = LaneName,
                    Duration = DurationMs is { } durationMs
                        ? TimeSpan.FromMilliseconds(durationMs) : null,
                };
                // A missing text becomes an empty string. Reasoning is appended only when it is
                // non-empty, mirroring From, which writes it only when it is non-empty.
                assistant.ReplaceText(Text ?? string.Empty);
                if (!string.IsNullOrEmpty(Reasoning))
                {
                    assistant.AppendReasoning(Reasoning);
                }
                return assistant;
            }

            // Missing fields get defaults here: a tool with no state becomes Failed, a notice with
            // no kind becomes Info, and free text is allowed unless it was stored as false.
            // Changes rows without a checkpoint or repository root, questions without text, and
            // comparisons without a record fall through to null and are skipped by Load.
            return Kind switch
            {
                LineKind.User => new UserEntry
                {
                    Id = Id,
                    AtUtc = AtUtc,
                    Text = Text ?? string.Empty,
                    IsContinuation = IsContinuation ?? false,
                    Attachments = Attachments ?? [],
                },
                LineKind.Tool => new ToolCallEntry
                {
                    Id = Id,
                    AtUtc = AtUtc,
                    ToolCallId = ToolCallId ?? string.Empty,
                    ToolName = ToolName ?? string.Empty,
                    InputJson = InputJson ?? "{}",
                    Result = Result,
                    State = State ?? ToolCallState.Failed,
                    Elapsed = ElapsedMs is { } ms ? TimeSpan.FromMilliseconds(ms) : null,
                },
                LineKind.Notice => new NoticeEntry
                {
                    Id = Id,
                    AtUtc = AtUtc,
                    Kind = NoticeKind ?? MileVan.Hosting.NoticeKind.Info,
                    Text = Text ?? string.Empty,
                    Details = Details,
                },
                LineKind.Permission => new PermissionEntry
                {
                    Id = Id,
                    AtUtc = AtUtc,
                    RequestId = RequestId ?? string.Empty,
                    Title = Title ?? string.Empty,
                    Permissions = Permissions ?? [],
                    Approved = Approved,
                    SkillName = SkillName ?? string.Empty,
                    FunctionName = FunctionName ?? string.Empty,
                    Levels = Levels ?? [],
                    Scope = Scope,
                    GrantRevoked = GrantRevoked ?? false,
                },
                LineKind.Changes when !string.IsNullOrEmpty(CheckpointId) && !string.IsNullOrEmpty(RepositoryRoot) => new TurnChangesEntry
                {
                    Id = Id,
                    AtUtc = AtUtc,
                    CheckpointId = CheckpointId,
                    RepositoryRoot = RepositoryRoot,
                    Files = Files ?? [],
                    HeadMoved = HeadMoved ?? false,
                    Undone = Undone ?? false,
                },
                LineKind.Question when !string.IsNullOrEmpty(Question) => new QuestionEntry
                {
                    Id = Id,
                    AtUtc = AtUtc,
                    RequestId = RequestId ?? string.Empty,
                    Question = Question,
                    Context = QuestionContext,
                    Options = Options ?? [],
                    AllowMultiple = AllowMultiple ?? false,
                    AllowFreeText = AllowFreeText ?? true,
                    Answer = Answer,
                    Selected = Selected ?? [],
                    Answered = Answered ?? false,
                },
                LineKind.Comparison when Comparison is not null => new SideBySideComparisonEntry
                {
                    Id = Id,
                    AtUtc = AtUtc,
                    Comparison = Comparison,
                },
                _ => null,
            };
        }
    }

    /// <summary>
    /// Kinds are stored by name through the string enum converter, so reordering members leaves
    /// existing files readable. Renaming a member makes older rows fail to parse, and Load then
    /// skips them.
    /// </summary>
    private enum LineKind
    {
        User,
        Assistant,
        Tool,
        Notice,
        Permission,
        /// <summary>
        /// The only kind that has no entry type. AppendClear writes it, Load acts on it directly,
        /// and ToEntry never turns it into an entry.
        /// </summary>
        Clear,
        Changes,
        Question,
        Comparison,
    }
}
