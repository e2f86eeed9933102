/*
 * Keeps one profile's goal inbox in a single JSON file: the names and handles given to goals, the
 * messages sent to them, the agent's replies and the latest accepted completion per goal. Every
 * write goes through ChangeAsync, which holds a per-path semaphore while it reloads the file,
 * applies the change and writes the whole inbox back. Reads load the file without that gate.
 * Messages and replies draw from one sequence per goal, so ReadAsync can merge them into a single
 * ordered thread and page through it by sequence. Goal status, lease, evidence and conversation
 * come from the goal store and are checked before anything is saved.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.Processes;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>
/// The goal inbox of one profile, kept in <c>&lt;root&gt;/goals/messages.json</c>: the names given to goals,
/// the messages sent to them and their replies, in one sequence per goal.
/// </summary>
public sealed class FileGoalMailbox : IGoalMailbox
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so separate mailbox instances over the same root share one gate per file within the
    /// process. Each gate admits a single writer at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    private readonly MileVanDataPaths _paths;
    private readonly FileCodingGoalStore _goals;

    /// <summary>The inbox of <paramref name="paths"/>, over the goals of <paramref name="goals"/>.</summary>
    public FileGoalMailbox(MileVanDataPaths paths, FileCodingGoalStore goals)
    {
        _paths = paths;
        _goals = goals;
    }

    /// <summary>
    /// A goal's saved name and handle. Revision counts renames, and RenameAsync compares it with
    /// the caller's expected value to refuse stale edits.
    /// </summary>
    private sealed class Contact
    {
        public Guid GoalId { get; set; }
        public string Name { get; set; } = "";
        public string Handle { get; set; } = "";
        public long Revision { get; set; }
    }

    /// <summary>
    /// The whole file's contents, always loaded and written as one object.
    /// </summary>
    private sealed class Inbox
    {
        public List<Contact> Contacts { get; set; } = [];
        public List<GoalInboxMessage> Messages { get; set; } = [];
        public List<GoalReply> Replies { get; set; } = [];
        public List<Acceptance> Acceptances { get; set; } = [];
    }

    /// <summary>A completion the judge accepted: the instructions it saw and the lease, evidence and output it judged.</summary>
    private sealed record Acceptance(Guid GoalId, IReadOnlyList<GoalInstructionSource> Sources, string LeaseToken,
        string EvidenceDigest, string OutputDigest, DateTimeOffset RecordedUtc);

    /// <summary>The digest of what a goal's completion rests on: the goal, its version and its receipts.</summary>
    public static string AcceptanceEvidenceDigest(ContinualObjectiveSnapshot goal) =>
        Hash(string.Join("\n", new[] { goal.Id.ToString("N"), goal.Version.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            .Concat(goal.Receipts.Select(ContinualReceiptResolutionPolicy.Fingerprint))));

    /// <summary>
    /// Records that the judge accepted the goal's output against <paramref name="instructions"/>; false, and nothing
    /// recorded, when an instruction arrived since, or the goal's lease or evidence moved.
    /// </summary>
    public async Task<bool> TryRecordAcceptanceAsync(GoalInstructionSnapshot instructions, string leaseToken, string evidenceDigest,
        string outputDigest, CancellationToken ct = default)
    {
        // The lease and evidence are checked against the live goal before taking the gate. Any
        // mismatch means the goal moved since the judge looked, so false is returned and the file
        // is left untouched.
        var goal = await _goals.GetAsync(instructions.GoalId, ct).ConfigureAwait(false);
        if (goal is null || goal.LeaseToken != leaseToken || AcceptanceEvidenceDigest(goal) != evidenceDigest) return false;
        // Only the objective source of this snapshot is used. The message sources are rebuilt
        // inside the gate from the freshly loaded inbox, so an instruction saved after the
        // caller's snapshot is still seen.
        var current = await GetInstructionSnapshotAsync(instructions.GoalId, ct).ConfigureAwait(false);
        return await ChangeAsync(inbox =>
        {
            // Indexes follow GetInstructionSnapshotAsync: the objective is 0 and each instruction
            // message takes sources.Count. For example, an objective plus two instructions gives
            // 0, 1 and 2.
            var sources = new List<GoalInstructionSource> { current.Sources[0] };
            foreach (var message in inbox.Messages.Where(m => m.GoalId == goal.Id && m.Kind == GoalMessageKind.Instruction).OrderBy(m => m.Sequence))
                sources.Add(new GoalInstructionSource(message.Id, sources.Count, message.CreatedUtc, Hash(message.Text)));
            // A newer instruction makes the rebuilt list longer than the caller's, so it no longer
            // matches and nothing is recorded. ChangeAsync still writes the unchanged inbox back.
            if (!sources.SequenceEqual(instructions.Sources)) return false;
            // Only the latest acceptance per goal is kept.
            inbox.Acceptances.RemoveAll(saved => saved.GoalId == goal.Id);
            inbox.Acceptances.Add(new Acceptance(goal.Id, sources, leaseToken, evidenceDigest, outputDigest, DateTimeOffset.UtcNow));
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>How many instruction messages the goal has received.</summary>
    public static int InstructionCount(MileVanDataPaths paths, Guid goalId) =>
        Load(paths).Messages.Count(message => message.GoalId == goalId && message.Kind == GoalMessageKind.Instruction);

    /// <summary>Whether the goal has messages that its worker has not yet read.</summary>
    public static bool HasPending(MileVanDataPaths paths, Guid goalId) =>
        Load(paths).Messages.Any(message => message.GoalId == goalId &&
            message.State is GoalDeliveryState.Pending or GoalDeliveryState.Delivered);

    /// <summary>Whether the goal has messages that its worker has not yet read.</summary>
    public Task<bool> HasPendingAsync(Guid goalId, CancellationToken ct = default) => Task.FromResult(HasPending(_paths, goalId));

    /// <summary>Whether the goal's objective is still its only instruction: no message has instructed it since.</summary>
    public static bool HasOnlyInitialInstructionSource(MileVanDataPaths paths, ContinualObjectiveSnapshot goal) =>
        InstructionCount(paths, goal.Id) == 0;

    /// <inheritdoc />
    public Task<GoalMailboxIdentity> GetIdentityAsync(CancellationToken ct = default) =>
        Task.FromResult(new GoalMailboxIdentity(
            CodingGoalTransferPolicy.ProfileDigest(_paths.RootDirectory)[..32],
            Path.GetFileName(Path.TrimEndingDirectorySeparator(_paths.RootDirectory))));

    /// <inheritdoc />
    public async Task<IReadOnlyList<GoalContact>> ListAsync(CancellationToken ct = default)
    {
        // Loaded once, outside the gate, as a point-in-time view for naming the goals.
        var inbox = Load(_paths);
        // Terminal goals are left out of the list, but any contacts saved for them stay in the
        // file.
        var goals = await _goals.WithGoalsAsync(rows => Task.FromResult(rows
            .Where(row => !ContinualObjectiveStateMachine.IsTerminal(row.Status)).ToArray()), ct).ConfigureAwait(false);
        return goals.Select(goal => ToContact(goal, inbox)).ToArray();
    }

    /// <inheritdoc />
    public async Task<GoalContact> RenameAsync(Guid goalId, string name, string handle, long expectedRevision, CancellationToken ct = default)
    {
        // Both values are trimmed, and the handle is lowercased, before validation. So " My-Goal "
        // is saved as "my-goal".
        name = name.Trim();
        handle = handle.Trim().ToLowerInvariant();
        if (name.Length is 0 or > 100) throw new ArgumentException("A goal name is 1 to 100 characters.");
        if (handle.Length is 0 or > 40 || !handle.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-'))
            throw new ArgumentException("A handle is 1 to 40 lowercase letters, digits or '-'.");
        // The goal is fetched outside the gate. It supplies only the defaults and status that
        // ToContact fills in.
        var goal = await RequireGoalAsync(goalId, ct).ConfigureAwait(false);
        return await ChangeAsync(inbox =>
        {
            // A goal never renamed has revision 0. Its first rename must therefore expect 0, and
            // it saves 1.
            var current = ToContact(goal, inbox);
            if (current.Revision != expectedRevision)
                throw new InvalidOperationException("The goal was renamed meanwhile. Refresh and try again.");
            // Only handles saved in Contacts are compared here. A default "goal-" handle is
            // computed on the fly and is not stored.
            if (inbox.Contacts.Any(contact => contact.GoalId != goalId && contact.Handle == handle))
                throw new InvalidOperationException("Another goal already uses this handle.");
            var saved = inbox.Contacts.FirstOrDefault(contact => contact.GoalId == goalId);
            // The first rename of a goal creates its contact row.
            if (saved is null) inbox.Contacts.Add(saved = new Contact { GoalId = goalId });
            saved.Name = name;
            saved.Handle = handle;
            saved.Revision = current.Revision + 1;
            return ToContact(goal, inbox);
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GoalMessageThread> ReadAsync(Guid goalId, long afterSequence, int take, CancellationToken ct = default)
    {
        // An unknown goal throws, but a terminal goal's thread can still be read.
        var goal = await RequireGoalAsync(goalId, ct).ConfigureAwait(false);
        var inbox = Load(_paths);
        // Out-of-range page sizes are pulled into range: 0 becomes 1, and 1000 becomes 500.
        take = Math.Clamp(take, 1, 500);
        // Messages and replies share sequence numbers from NextSequence, so ordering by sequence
        // interleaves them as they were saved. The null on the other side of each tuple records
        // which list an entry came from.
        var entries = inbox.Messages.Where(m => m.GoalId == goalId && m.Sequence > afterSequence).Select(m => (m.Sequence, Message: m, Reply: (GoalReply?)null))
            .Concat(inbox.Replies.Where(r => r.GoalId == goalId && r.Sequence > afterSequence).Select(r => (r.Sequence, Message: (GoalInboxMessage?)null, Reply: (GoalReply?)r)))
            .OrderBy(entry => entry.Sequence).ToArray();
        var page = entries.Take(take).ToArray();
        // The cursor is the last sequence on the page, or afterSequence when the page is empty so
        // the caller can poll again from the same place. For example, 7 entries after cursor 10
        // with take 5 return sequences 11 to 15, cursor 15, and more is true.
        return new GoalMessageThread(
            ToContact(goal, inbox),
            page.Where(entry => entry.Message is not null).Select(entry => entry.Message!).ToArray(),
            page.Where(entry => entry.Reply is not null).Select(entry => entry.Reply!).ToArray(),
            page.Length == 0 ? afterSequence : page[^1].Sequence,
            entries.Length > page.Length);
    }

    /// <inheritdoc />
    public async Task<GoalInboxMessage> SendAsync(Guid goalId, GoalMessageCommand message, CancellationToken ct = default)
    {
        // Validation runs before any goal lookup or file access, so a malformed command never
        // touches the inbox.
        ArgumentNullException.ThrowIfNull(message);
        if (string.IsNullOrWhiteSpace(message.Id) || message.Id.Length > 100)
            throw new GoalMessageRejectedException("A message needs an id of at most 100 characters.");
        if (string.IsNullOrWhiteSpace(message.Text) || message.Text.Length > 20000)
            throw new GoalMessageRejectedException("A message is 1 to 20000 characters.");
        // A missing goal is reported the same way as an ended one. This check is made before
        // taking the gate.
        var goal = await _goals.GetAsync(goalId, ct).ConfigureAwait(false);
        if (goal is null || ContinualObjectiveStateMachine.IsTerminal(goal.Status))
            throw new GoalMailboxClosedException("This goal has ended and takes no more messages.");
        return await ChangeAsync(inbox =>
        {
            // A retried command returns the message saved first; the same id with other text is refused.
            if (inbox.Messages.FirstOrDefault(saved => saved.GoalId == goalId && saved.Id == message.Id) is { } first)
                return first.Text == message.Text && first.Kind == message.Kind
                    ? first
                    : throw new GoalMessageRejectedException("This message id was already used for another message.");
            // A new message takes the goal's next sequence and starts as Pending, so HasPending
            // reports it until a reply moves it on.
            var saved = new GoalInboxMessage(message.Id, goalId, NextSequence(inbox, goalId), message.Kind, message.Text,
                message.Origin, DateTimeOffset.UtcNow, GoalDeliveryState.Pending)
            {
                Attachments = message.Attachments,
            };
            inbox.Messages.Add(saved);
            return saved;
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GoalReply> ReplyAsync(Guid goalId, string conversationId, string deliveryId, string messageId, string text,
        GoalDeliveryState disposition, CancellationToken ct = default)
    {
        // Pending and Delivered are refused because they would leave the message counted as
        // unread.
        if (disposition is not (GoalDeliveryState.Read or GoalDeliveryState.Incorporated or GoalDeliveryState.Replied))
            throw new ArgumentException("Use Read, Incorporated or Replied.");
        if (string.IsNullOrWhiteSpace(text) || text.Length > 20000) throw new ArgumentException("A reply is 1 to 20000 characters.");
        var goal = await RequireGoalAsync(goalId, ct).ConfigureAwait(false);
        // The caller must name the goal's own conversation. Otherwise the reply is refused before
        // the inbox is loaded.
        if (goal.ConversationId != conversationId) throw new UnauthorizedAccessException("The message belongs to another goal conversation.");
        return await ChangeAsync(inbox =>
        {
            // The index is needed because the message is a record that is replaced, not edited in
            // place.
            var index = inbox.Messages.FindIndex(message => message.GoalId == goalId && message.Id == messageId);
            if (index < 0) throw new ArgumentException("No such message for this goal.");
            var message = inbox.Messages[index];
            // A message without its own delivery id is delivered under its message id.
            if ((message.DeliveryId ?? message.Id) != deliveryId) throw new ArgumentException("The delivery id does not match this message.");
            // Each call sets the message's state to this disposition and adds another reply.
            // Repeated replies to one message therefore all remain, and the last one decides its
            // state.
            inbox.Messages[index] = message with { State = disposition };
            // The reply's sequence comes after every message and reply already saved for the goal,
            // so it follows the message it answers in the thread.
            var reply = new GoalReply(Guid.NewGuid().ToString("N"), goalId, NextSequence(inbox, goalId), messageId, text, disposition,
                GoalReplyOrigin.Agent, DateTimeOffset.UtcNow);
            inbox.Replies.Add(reply);
            return reply;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The thread with each message's attachments checked against their local copies: a missing file or a
    /// changed length or hash marks the message's attachment issue.
    /// </summary>
    public async Task<GoalMessageThread> VerifyAttachmentsForWorkerAsync(GoalMessageThread thread, CancellationToken ct = default)
    {
        // Output keeps the input order, one entry per message.
        var messages = new List<GoalInboxMessage>(thread.Messages.Count);
        foreach (var message in thread.Messages)
        {
            // A message that already carries an issue is not checked again. The loop stops at the
            // first failing attachment, so at most one issue is reported per message.
            string? issue = message.AttachmentIssue;
            foreach (var attachment in message.Attachments ?? [])
            {
                if (issue is not null) break;
                var file = new FileInfo(attachment.LocalPath);
                // The length check comes first, so a file whose size changed is reported without
                // being hashed.
                if (!file.Exists || file.Length != attachment.Length)
                    issue = $"The attachment {attachment.FileName} is no longer available.";
                else
                {
                    await using var stream = file.OpenRead();
                    // ToHexString yields uppercase hex, hence the case-insensitive comparison with
                    // the stored digest.
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
                    if (!string.Equals(hash, attachment.Sha256, StringComparison.OrdinalIgnoreCase))
                        issue = $"The attachment {attachment.FileName} changed after it was sent.";
                }
            }
            // Unchanged messages are passed through as the same instance.
            messages.Add(issue == message.AttachmentIssue ? message : message with { AttachmentIssue = issue });
        }
        // Only Messages is replaced; the contact, replies and cursor of the thread are kept.
        return thread with { Messages = messages };
    }

    /// <summary>The goal's instruction sources in authority order: its objective, then each instruction message.</summary>
    public async Task<GoalInstructionSnapshot> GetInstructionSnapshotAsync(Guid goalId, CancellationToken ct = default)
    {
        var goal = await RequireGoalAsync(goalId, ct).ConfigureAwait(false);
        // The objective is always source 0, hashed from its text. Only instruction messages
        // follow, in sequence order; other message kinds do not count.
        var sources = new List<GoalInstructionSource> { new("objective", 0, goal.CreatedAtUtc, Hash(goal.ObjectiveText)) };
        foreach (var message in Load(_paths).Messages.Where(m => m.GoalId == goalId && m.Kind == GoalMessageKind.Instruction)
                     .OrderBy(m => m.Sequence))
            sources.Add(new GoalInstructionSource(message.Id, sources.Count, message.CreatedUtc, Hash(message.Text)));
        return new GoalInstructionSnapshot(goalId, sources);
    }

    private async Task<ContinualObjectiveSnapshot> RequireGoalAsync(Guid goalId, CancellationToken ct) =>
        await _goals.GetAsync(goalId, ct).ConfigureAwait(false) ?? throw new ArgumentException("No such goal.");

    private static GoalContact ToContact(ContinualObjectiveSnapshot goal, Inbox inbox)
    {
        var saved = inbox.Contacts.FirstOrDefault(contact => contact.GoalId == goal.Id);
        // Without a saved name, the objective summary is used, cut to its first 60 characters.
        var name = saved?.Name is { Length: > 0 } given ? given : goal.ObjectiveSummary.Length <= 60 ? goal.ObjectiveSummary : goal.ObjectiveSummary[..60];
        // Without a saved handle, the default is "goal-" followed by the first 8 hex digits of the
        // id. The revision is 0 when no contact is saved.
        return new GoalContact(goal.Id, goal.ConversationId, name, saved?.Handle is { Length: > 0 } handle ? handle : "goal-" + goal.Id.ToString("N")[..8],
            saved?.Revision ?? 0)
        {
            // StatusDetail checks a manual hold first, then a pause inherited from the parent,
            // then a retry with a known next attempt time. Blocker takes the first non-null of the
            // listed reasons.
            Status = goal.Status,
            StatusDetail = goal.IsManualHold ? "Paused by you. Only Resume restarts its work."
                : goal.PausedByParentId is not null ? "Paused with the goal it belongs to."
                : goal.Status is ContinualObjectiveStatus.RetryScheduled or ContinualObjectiveStatus.RetryWaiting && goal.NextAttemptAtUtc is { } next
                    ? $"Its next attempt is due at {next.ToLocalTime():g}."
                : null,
            Blocker = goal.ExternalDependency ?? goal.TargetClarification ?? goal.ConstraintConflict ?? goal.IntegrationConflict ?? goal.LastFailure,
        };
    }

    /// <summary>
    /// One counter serves both messages and replies: the highest sequence of either, plus 1. An
    /// empty goal starts at 1; messages 1 and 3 with reply 2 give 4.
    /// </summary>
    private static long NextSequence(Inbox inbox, Guid goalId) =>
        inbox.Messages.Where(m => m.GoalId == goalId).Select(m => m.Sequence)
            .Concat(inbox.Replies.Where(r => r.GoalId == goalId).Select(r => r.Sequence)).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// SHA-256 of the UTF-8 text as lowercase hex, used for instruction sources.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string PathOf(MileVanDataPaths paths) => Path.Combine(paths.RootDirectory, "goals", "messages.json");

    /// <summary>
    /// A missing file reads as an empty inbox. A file that exists but deserializes to null throws
    /// instead of being replaced.
    /// </summary>
    private static Inbox Load(MileVanDataPaths paths) =>
        File.Exists(PathOf(paths))
            ? AtomicJsonFile.Read<Inbox>(PathOf(paths), Json) ?? throw new InvalidDataException("The goal inbox is unreadable.")
            : new Inbox();

    private async Task<T> ChangeAsync<T>(Func<Inbox, T> change, CancellationToken ct)
    {
        var path = PathOf(_paths);
        // Gates are keyed by the combined path string, compared ordinally.
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        // If cancellation ends the wait, the exception skips the try block, so no release happens
        // for a gate never acquired.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The inbox is reloaded under the gate so writes from other callers in this process
            // are not lost.
            var inbox = Load(_paths);
            // If the change throws, nothing is written and the exception reaches the caller after
            // the gate is released.
            var result = change(inbox);
            // The goals directory is created on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The write happens even when the change altered nothing, such as a retried SendAsync
            // or a refused acceptance.
            AtomicJsonFile.Write(path, inbox, Json);
            return result;
        }
        finally
        {
            gate.Release();
        }
    }
}
