namespace SydeTor.Coding.Files;

/// <summary>Which composer draft: a session's, under a repository and the workspace runtime it was opened in.</summary>
public sealed record ComposerDraftKey(string RepositoryRoot, Guid? WorkspaceScope, string ConversationId);

/// <summary>
/// A composer change that can be undone while it is held: <see cref="Key"/> restores it, and is null when
/// nothing can be restored (the change was applied outside a draft store, or the hold ended).
/// </summary>
public sealed class ComposerDraftMutation : IDisposable
{
    private ComposerDraftMutation(Action? restore) => Key = restore is null ? null : new(restore);

    /// <summary>Restores the change once; null when there is nothing to restore.</summary>
    public Restorer? Key { get; private set; }

    /// <summary>Applies <paramref name="change"/> to a composer that keeps no draft; it cannot be restored.</summary>
    public static ComposerDraftMutation Capture(Action change)
    {
        change();
        return new(null);
    }

    internal static ComposerDraftMutation Restorable(Action restore) => new(restore);

    /// <summary>Ends the hold; the change stays.</summary>
    public void Dispose() => Key = null;

    /// <summary>Undoes a held change, at most once.</summary>
    public sealed class Restorer(Action restore)
    {
        private Action? _restore = restore;

        public void Restore() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}

/// <summary>
/// The composer drafts of open sessions, kept in memory: text and attached files per key, each with a
/// revision that every change advances, so a stale edit is refused. Attached copies stay registered with the
/// retention they came with until they are sent, dropped from every draft of their conversation and released
/// by their holder; then their owner removes the unsent copy. At most <c>capacity</c> drafts are kept.
/// </summary>
public sealed class SessionComposerDraftStore(int capacity) : IDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<ComposerDraftKey, Draft> _drafts = new();
    private readonly Dictionary<(string Conversation, string Sha256), Retained> _retained = new();
    private readonly Dictionary<string, string> _dropped = new(StringComparer.Ordinal);
    private long _clock;
    private bool _disposed;

    /// <summary>Raised, outside the store's lock, after a draft changed.</summary>
    public event Action<ComposerDraftKey>? Changed;

    /// <summary>What a draft holds now.</summary>
    public sealed record Snapshot(string Text, long TextRevision, IReadOnlyList<CodingAttachment> Files, long FilesRevision);

    /// <summary>An editor of the draft under <paramref name="key"/>, created with <paramref name="initialText"/> when none exists.</summary>
    public Editor Open(ComposerDraftKey key, string initialText)
    {
        var releases = new List<Action>();
        Editor editor;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_drafts.TryGetValue(key, out var draft))
            {
                _drafts[key] = draft = new Draft { Text = initialText };
                Evict(capacity, releases);
            }
            draft.Editors++;
            draft.Used = ++_clock;
            editor = new Editor(this, key, draft);
        }
        Run(releases);
        return editor;
    }

    /// <summary>Whether a draft is kept under <paramref name="key"/>.</summary>
    public bool Contains(ComposerDraftKey key)
    {
        lock (_gate) return _drafts.ContainsKey(key);
    }

    /// <summary>
    /// Drops every draft (the workspace changed); their unsent copies are released once no one holds them. The text
    /// of each stays <see cref="Recoverable"/> by its conversation.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
            foreach (var (key, draft) in _drafts.Where(d => d.Value.Text.Length > 0))
                _dropped[key.ConversationId] = draft.Text;
        Remove(_ => true);
    }

    /// <summary>Drops the drafts of a deleted session.</summary>
    public void RemoveConversation(string conversationId)
    {
        Forget(conversationId);
        Remove(key => key.ConversationId == conversationId);
    }

    /// <summary>The text that <see cref="Clear"/> dropped from the drafts of <paramref name="conversationId"/>, or null.</summary>
    public string? Recoverable(string conversationId)
    {
        lock (_gate) return _dropped.GetValueOrDefault(conversationId);
    }

    /// <summary>Lets go of the dropped text of <paramref name="conversationId"/> (it was put back or discarded).</summary>
    public void Forget(string conversationId)
    {
        lock (_gate) _dropped.Remove(conversationId);
    }

    /// <summary>
    /// Registers an imported copy of <paramref name="file"/>; disposing the result releases the caller's hold,
    /// and <paramref name="owner"/> removes the copy once it is neither held, in a draft, nor sent.
    /// </summary>
    public IDisposable RegisterAttachment(string conversationId, CodingAttachment file, Action owner)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var key = (conversationId, file.Sha256.ToUpperInvariant());
            if (!_retained.TryGetValue(key, out var retained)) _retained[key] = retained = new();
            retained.Owners.Add(owner);
            retained.Holds++;
            return new Hold(this, key);
        }
    }

    /// <summary>Drops empty drafts no editor has open and releases copies nothing keeps.</summary>
    public void Sweep()
    {
        var releases = new List<Action>();
        lock (_gate)
        {
            foreach (var (key, draft) in _drafts.Where(d => d.Value.Editors == 0 && d.Value.Pending == 0
                && d.Value.Text.Length == 0 && d.Value.Files.Count == 0).ToArray())
                _drafts.Remove(key);
            Evict(capacity, releases);
            ReleaseUnused(releases);
        }
        Run(releases);
    }

    /// <summary>Drops every draft; copies still held are released when their holds end.</summary>
    public void Dispose()
    {
        var releases = new List<Action>();
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _drafts.Clear();
            ReleaseUnused(releases);
        }
        Run(releases);
    }

    private void Remove(Func<ComposerDraftKey, bool> match)
    {
        var releases = new List<Action>();
        ComposerDraftKey[] removed;
        lock (_gate)
        {
            removed = _drafts.Keys.Where(match).ToArray();
            foreach (var key in removed) _drafts.Remove(key);
            ReleaseUnused(releases);
        }
        Run(releases);
        foreach (var key in removed) Changed?.Invoke(key);
    }

    /// <summary>Keeps at most <paramref name="limit"/> drafts, dropping the least recently used that no editor or send holds.</summary>
    private void Evict(int limit, List<Action> releases)
    {
        foreach (var (key, _) in _drafts.Where(d => d.Value.Editors == 0 && d.Value.Pending == 0)
                     .OrderBy(d => d.Value.Used).Take(Math.Max(0, _drafts.Count - Math.Max(1, limit))).ToArray())
            _drafts.Remove(key);
        ReleaseUnused(releases);
    }

    /// <summary>Collects the owners of copies that no hold keeps and no draft of their conversation holds.</summary>
    private void ReleaseUnused(List<Action> releases)
    {
        foreach (var (key, retained) in _retained.ToArray())
        {
            if (retained.Holds > 0 || !retained.Sent && _drafts.Any(d => d.Key.ConversationId == key.Conversation
                    && d.Value.Files.Any(f => f.Sha256.Equals(key.Sha256, StringComparison.OrdinalIgnoreCase))))
                continue;
            _retained.Remove(key);
            if (!retained.Sent) releases.AddRange(retained.Owners);
        }
    }

    /// <summary>Marks sent copies: the conversation now owns them, so they are never removed as unsent.</summary>
    private void Adopt(string conversationId, IEnumerable<CodingAttachment> sent)
    {
        foreach (var file in sent)
            if (_retained.TryGetValue((conversationId, file.Sha256.ToUpperInvariant()), out var retained))
                retained.Sent = true;
    }

    private static void Run(List<Action> releases)
    {
        foreach (var release in releases) release();
    }

    private void Notify(ComposerDraftKey key) => Changed?.Invoke(key);

    internal sealed class Draft
    {
        public string Text = "";
        public long TextRevision;
        public IReadOnlyList<CodingAttachment> Files = [];
        public long FilesRevision;
        public int Editors;
        public int Pending;
        public long Used;
    }

    private sealed class Retained
    {
        public readonly List<Action> Owners = [];
        public int Holds;
        public bool Sent;
    }

    private sealed class Hold(SessionComposerDraftStore store, (string, string) key) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            var releases = new List<Action>();
            lock (store._gate)
            {
                if (store._retained.TryGetValue(key, out var retained)) retained.Holds--;
                store.ReleaseUnused(releases);
            }
            Run(releases);
        }
    }

    /// <summary>One view's handle on a draft. It reads and changes the draft while the draft is kept and the editor is open.</summary>
    public sealed class Editor : IDisposable
    {
        private readonly SessionComposerDraftStore _store;
        private readonly Draft _draft;
        private bool _closed;

        internal Editor(SessionComposerDraftStore store, ComposerDraftKey key, Draft draft)
        {
            _store = store;
            Key = key;
            _draft = draft;
        }

        public ComposerDraftKey Key { get; }

        /// <summary>The draft now; null once the editor is closed or the draft was dropped.</summary>
        public Snapshot? Read()
        {
            lock (_store._gate)
                return Live ? new Snapshot(_draft.Text, _draft.TextRevision, _draft.Files, _draft.FilesRevision) : null;
        }

        /// <summary>Replaces the text; false when the draft is gone.</summary>
        public bool SetText(string text) => Change(() =>
        {
            if (_draft.Text == text) return;
            _draft.Text = text;
            _draft.TextRevision++;
        });

        /// <summary>Replaces the files; false when the draft is gone or its files changed since <paramref name="expectedRevision"/>.</summary>
        public bool SetFiles(IReadOnlyList<CodingAttachment> files, long? expectedRevision = null)
        {
            var releases = new List<Action>();
            var changed = Change(() =>
            {
                if (expectedRevision is { } expected && expected != _draft.FilesRevision) throw new StaleEdit();
                _draft.Files = files.ToArray();
                _draft.FilesRevision++;
                _store.ReleaseUnused(releases);
            });
            Run(releases);
            return changed;
        }

        /// <summary>
        /// Starts sending <paramref name="text"/> with <paramref name="attachments"/>; null when the draft no longer
        /// holds them. The draft is settled when the send completes.
        /// </summary>
        public Send? CaptureSend(string text, IReadOnlyList<CodingAttachment> attachments)
        {
            lock (_store._gate)
            {
                if (!Live || _draft.Text != text || attachments.Any(a => !_draft.Files.Any(f => f.Id == a.Id))) return null;
                _draft.Pending++;
                return new Send(_store, Key, _draft, text, _draft.TextRevision, attachments.ToArray());
            }
        }

        /// <summary>Clears the draft's text; <see cref="ComposerDraftMutation.Key"/> puts it back while nothing was typed since.</summary>
        public ComposerDraftMutation CaptureClear()
        {
            string text;
            long revision = 0;
            lock (_store._gate)
            {
                text = _draft.Text;
                if (Live && text.Length > 0)
                {
                    _draft.Text = "";
                    revision = ++_draft.TextRevision;
                }
            }
            _store.Notify(Key);
            return ComposerDraftMutation.Restorable(() => Change(() =>
            {
                if (_draft.TextRevision != revision || revision == 0) throw new StaleEdit();
                _draft.Text = text;
                _draft.TextRevision++;
            }));
        }

        /// <summary>Closes the editor; the draft stays for the next editor of its key.</summary>
        public void Dispose()
        {
            lock (_store._gate)
            {
                if (_closed) return;
                _closed = true;
                _draft.Editors--;
            }
        }

        private bool Live => !_closed && _store._drafts.TryGetValue(Key, out var current) && ReferenceEquals(current, _draft);

        private bool Change(Action change)
        {
            lock (_store._gate)
            {
                if (!Live) return false;
                try { change(); }
                catch (StaleEdit) { return false; }
                _draft.Used = ++_store._clock;
            }
            _store.Notify(Key);
            return true;
        }
    }

    /// <summary>A send of part of the draft. Disposing an uncompleted send completes it as not accepted, unless it was kept pending.</summary>
    public sealed class Send : IDisposable
    {
        private readonly SessionComposerDraftStore _store;
        private readonly ComposerDraftKey _key;
        private readonly Draft _draft;
        private readonly string _text;
        private readonly IReadOnlyList<CodingAttachment> _files;
        private long _textRevision;
        private bool _cleared;
        private bool _kept;
        private bool _done;

        internal Send(SessionComposerDraftStore store, ComposerDraftKey key, Draft draft, string text, long textRevision, IReadOnlyList<CodingAttachment> files)
        {
            _store = store;
            _key = key;
            _draft = draft;
            _text = text;
            _textRevision = textRevision;
            _files = files;
        }

        /// <summary>Clears the sent text from the draft now, if nothing was typed since the capture.</summary>
        public bool TryClearText()
        {
            lock (_store._gate)
            {
                var draft = _draft;
                if (_done || _cleared || draft.TextRevision != _textRevision) return false;
                draft.Text = "";
                _textRevision = ++draft.TextRevision;
                _cleared = true;
            }
            _store.Notify(_key);
            return true;
        }

        /// <summary>Keeps the send pending after it is disposed, until it is completed.</summary>
        public void KeepPending()
        {
            lock (_store._gate) _kept = true;
        }

        /// <summary>
        /// Settles the draft: an accepted send removes its text (if unchanged) and files, which the conversation now
        /// owns; a refused one puts back text it cleared. <paramref name="prompt"/> tells the draft's views to read it again.
        /// </summary>
        public void Complete(bool accepted, bool prompt = false)
        {
            var releases = new List<Action>();
            lock (_store._gate)
            {
                if (_done) return;
                _done = true;
                var draft = _draft;
                draft.Pending--;
                if (accepted)
                {
                    if (draft.TextRevision == _textRevision && (draft.Text == _text || _cleared))
                    {
                        draft.Text = "";
                        draft.TextRevision++;
                    }
                    var sent = _files.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
                    if (draft.Files.Any(f => sent.Contains(f.Id)))
                    {
                        draft.Files = draft.Files.Where(f => !sent.Contains(f.Id)).ToArray();
                        draft.FilesRevision++;
                    }
                    _store.Adopt(_key.ConversationId, _files);
                }
                else if (_cleared && draft.TextRevision == _textRevision)
                {
                    draft.Text = _text;
                    draft.TextRevision++;
                }
                _store.ReleaseUnused(releases);
            }
            Run(releases);
            if (prompt || accepted || _cleared) _store.Notify(_key);
        }

        public void Dispose()
        {
            bool kept;
            lock (_store._gate) kept = _kept;
            if (!kept) Complete(false);
        }
    }

    private sealed class StaleEdit : Exception;
}
