using System.Collections.Concurrent;
using SydeTor.Coding.Interaction;

namespace MileVan.Hosting;

/// <summary>
/// The UI's fallback <see cref="IUserQuestionBroker"/>: forwards a model's
/// question to a SUBSCRIBED frontend (the HTTP ask-user endpoint, which renders
/// it) and resolves with the human's answer. With NO frontend subscribed — the
/// headless `milevan` loop — it answers <see cref="UserAnswer.NoOne"/> (the
/// model is told to decide on its own) rather than blocking on a human who has
/// no UI; the tool recognised that reply long before a frontend existed, so a
/// turn without one is unchanged. Cancellation is honoured on the waiting side;
/// a question a disconnected client never answered is abandoned (its orphaned
/// completion source is harmless). Registered as a process-WIDE singleton, but
/// its pending queue is PARTITIONED by chat: a question belongs to the ONE
/// conversation whose model asked it (its tool `consentKey` — see
/// <see cref="SydeTor.Coding.CodingToolExecutor"/>), every pending question keeps
/// that conversation's id, and the frest endpoint lists ONLY the viewed chat's own —
/// answering one chat never reveals or evicts another chat's prompt.
/// </summary>
public sealed class UiUserQuestionBroker : IUserQuestionBroker
{
    /// <summary>
    /// Optional: without a catalog, AskAsync skips the parent-session check and goes straight to
    /// the subscriber path.
    /// </summary>
    private readonly WorkspaceSessionCatalog? _sessions;

    // A question awaiting the human: the conversation that owns it and the
    // completion that fires when that conversation's answer comes back.
    private readonly ConcurrentDictionary<string, (string ConversationId, TaskCompletionSource<UserAnswer> Tcs)>
        _pending = new(StringComparer.Ordinal);

    // Frontends subscribed for pushing a question out as it arrives. A thread
    // safe snapshot is taken under the lock before invoking.
    private readonly List<Action<PendingUserQuestion>> _subscribers = [];
    private readonly object _gate = new();

    public UiUserQuestionBroker(WorkspaceSessionCatalog? sessions = null)
    {
        _sessions = sessions;
    }

    /// <summary>Ids still awaiting an answer. Diagnostic.</summary>
    public IReadOnlyCollection<string> PendingRequestIds => [.. _pending.Keys];

    /// <summary>
    /// Subscribe to newly-arriving questions. The frontend invokes this the
    /// moment a question is broadcast so it can push it out; until a frontend
    /// subscribes, questions are not forwarded at all.
    /// </summary>
    public IDisposable Subscribe(Action<PendingUserQuestion> onQuestion)
    {
        lock (_gate)
            _subscribers.Add(onQuestion);

        // List.Remove drops one matching delegate, so a handler subscribed twice needs both
        // returned disposables disposed before it stops receiving questions.
        return new Unsubscriber(this, onQuestion);
    }

    /// <summary>
    /// Resolve a waiting question with the human's answer. Returns false when
    /// the id is unknown/already answered (so the caller can tell a stale reply
    /// from a delivered one).
    /// </summary>
    public bool Answer(string requestId, UserAnswer answer)
    {
        // Removing before completing means only one of Answer, Decline or the cancellation
        // callback can claim an entry; a second or late reply finds nothing and returns false.
        if (!_pending.TryRemove(requestId, out var entry))
            return false;
        return entry.Tcs.TrySetResult(answer);
    }

    /// <summary>
    /// Answer a question in the HUMAN's words — the frest client's free-text box,
    /// the desktop shell's ask-user popup — mapping the raw reply through
    /// <see cref="UserAnswer.From"/>, so nobody hand-converts a string answer.
    /// </summary>
    public bool Answer(string requestId, string? text, IReadOnlyList<string>? selected)
        => Answer(requestId, UserAnswer.From(text, selected));

    /// <summary>
    /// Decline a question rather than answer it (dismissed it, ignored it,
    /// switched chats). Resolves it as <see cref="UserAnswer.Declined"/> — NOT
    /// <see cref="UserAnswer.NoOne"/> — so a dismissal is reported as such.
    /// </summary>
    public bool Decline(string requestId) => Answer(requestId, UserAnswer.Declined);

    /// <summary>Decline every question still pending in <paramref name="conversationId"/>.
    /// Sibling chats' prompts stay pending — they belong to their own chats.
    /// </summary>
    public void ClearConversation(string conversationId)
    {
        // Snapshot first so Decline can remove entries while we iterate; a question added after
        // the snapshot stays pending.
        foreach (var pending in _pending.ToArray())
        {
            var (id, (owner, _)) = pending;
            if (string.Equals(owner, conversationId, StringComparison.Ordinal)) Decline(id);
        }
    }

    /// <summary>
    /// Mark <paramref name="conversationId"/> as UNATTENDED for the lifetime of the
    /// returned scope: every question raised in that chat is then answered
    /// <see cref="UserAnswer.NoOne"/> (the model decides on its own) instead of being
    /// broadcast to a subscribed frontend. For the autonomous runners — a
    /// collaboration round, a `code` followup — that no human is watching. Scoped by
    /// conversation: this process may host several chats at once, so silencing them
    /// all for one follow-up round would be far too big a footprint.
    /// </summary>
    public IDisposable Unattended(string conversationId)
    {
        // The first scope stores 1, each nested scope adds one; IsUnattended stays true until
        // every scope is disposed.
        _unattended.AddOrUpdate(conversationId, 1, (_, count) => count + 1);
        return new UnattendedScope(this, conversationId);
    }

    /// <summary>True while at least one <see cref="Unattended"/> scope is open for the conversation.</summary>
    public bool IsUnattended(string conversationId)
        => _unattended.TryGetValue(conversationId, out var count) && count > 0;

    // Conversations whose questions go unanswered rather than waiting on a human.
    // A COUNT (scopes can nest: a PM round calls WorkAsync, which opens its own)
    // so the OUTER scope's dispose does not clear the INNER's still-live protection.
    private readonly ConcurrentDictionary<string, int> _unattended = new(StringComparer.Ordinal);

    private sealed class UnattendedScope(UiUserQuestionBroker owner, string conversationId) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Idempotent: double disposal must not decrement twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            // Decrement, dropping the entry at zero so the map does not accumulate one
            // entry per conversation ever opened (CAS loop — TryUpdate atomically checks
            // the value we read, so a concurrent scope cannot be lost to a remove race).
            while (owner._unattended.TryGetValue(conversationId, out var count))
            {
                // The pair overload of TryRemove succeeds only while the stored count still equals
                // the one read. With count 3, the update writes 2; with 1, the entry goes. If
                // another scope changed the count in between, both calls fail and the loop
                // re-reads.
                var removed = count <= 1
                    ? owner._unattended.TryRemove(new(conversationId, count))
                    : owner._unattended.TryUpdate(conversationId, count - 1, count);
                // True for either a successful remove or a successful update; false means we lost
                // a race and retry. If the entry is already gone, the loop condition ends it.
                if (removed) return;
            }
        }
    }

    private sealed class Unsubscriber(UiUserQuestionBroker owner, Action<PendingUserQuestion> handler) : IDisposable
    {
        public void Dispose()
        {
            lock (owner._gate)
                owner._subscribers.Remove(handler);
        }
    }

    /// <inheritdoc />
    public async Task<UserAnswer> AskAsync(UserQuestionRequest request, CancellationToken ct)
    {
        // An already-cancelled turn throws before it can register a question or reach a frontend.
        ct.ThrowIfCancellationRequested();

        // HEADLESS caller first — an explicit `Unattended` scope: no human is
        // looking at this conversation, so the model is told to decide on its own
        // rather than asked about a prompt nobody would see (or that the FIRST
        // frontend, a sibling chat, would answer in the wrong context, with no way
        // to route it back).
        if (IsUnattended(request.ConversationId)) return UserAnswer.NoOne;

        // SUBAGENTS are headless: a child worker (a delegated `code` run, a PM
        // round's specialist, a sub-orchestrator) has no human watching — its
        // results flow back to the ORCHESTRATOR, not to a user. Without this a
        // worker's question would pop up in a child chat nobody is looking at and
        // block the whole conversation until the user dismisses it. Headless
        // therefore answers NoOne (the tool's recognised "decide on your own" reply).
        if (_sessions is not null)
        {
            WorkspaceSessionInfo? chat = null;
            try
            {
                chat = await _sessions.GetAsync(request.ConversationId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation escapes; any other failure, including a
                // cancellation not from ct, falls back to the human path.
                throw;
            }
            catch
            {
                // Catalog unavailable: fall through to the human path rather
                // than fail the turn.
            }

            // An unknown conversation (null) or a top-level chat continues to the frontends; only
            // a chat with a parent is treated as a subagent.
            if (chat?.ParentSessionId is not null)
                return UserAnswer.NoOne;
        }

        (Action<PendingUserQuestion>[] Snapshot, int Count) GetSubscribers()
        {
            lock (_gate)
            {
                // Copied under the lock so handlers run outside it. A handler can then subscribe
                // or unsubscribe without changing the list mid-loop, and a slow handler never
                // holds up Subscribe.
                var snapshot = _subscribers.ToArray();
                return (snapshot, snapshot.Length);
            }
        }

        // No frontend to answer: do not strand the turn waiting on a human who
        // has no surface to be shown a question on.
        var subscriberSnapshot = GetSubscribers();
        if (subscriberSnapshot is { Count: 0 }) return UserAnswer.NoOne;

        var id = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so the awaiting turn never resumes inline on the
        // thread that called Answer or Decline.
        var tcs = new TaskCompletionSource<UserAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before broadcasting, so an answer given synchronously from inside a handler
        // already finds its entry.
        _pending[id] = (request.ConversationId, tcs);

        var pending = new PendingUserQuestion(id, request.ConversationId, request);
        var delivered = 0;
        var (snapshot, _) = subscriberSnapshot;
        foreach (var handler in snapshot)
        {
            try
            {
                handler(pending);
                // Counts only handlers that returned without throwing.
                delivered++;
            }
            catch
            {
                // A misbehaving subscriber must not stop the others.
            }
        }

        if (delivered == 0)
        {
            // No handler took the question, so nobody can answer it: drop the entry rather than
            // leave it pending forever.
            _pending.TryRemove(id, out _);
            return UserAnswer.NoOne;
        }

        // Disposing the registration after the await stops a later cancellation from touching an
        // entry that is already settled.
        using var registration = ct.Register(() =>
        {
            if (_pending.TryRemove(id, out var entry))
                entry.Tcs.TrySetCanceled(ct);
        });

        // Answered, declined (Decline), or cancelled (host teardown with the
        // question still queued) -- the completion always settles, so the
        // awaiting turn never hangs past a session teardown.
        return await tcs.Task.ConfigureAwait(false);
    }
}
