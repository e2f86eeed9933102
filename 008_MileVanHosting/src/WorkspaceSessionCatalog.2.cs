/*
 * Keeps a JSON index of workspace sessions and recently used repositories in one file outside any
 * repository. Every write goes through the same sequence: take the in-process semaphore, take an
 * exclusive lock file shared with other hosts, reload the index from disk, apply the change, write
 * a temp file and move it over the index, then raise Changed after the semaphore is released.
 * Reads take only the semaphore. PublishForkAsync repeats this sequence inline so a
 * caller-supplied prepare step runs while both locks are held. Route selections use a revision
 * number, so an assessment computed from stale state is refused instead of overwriting newer
 * state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Services;

namespace MileVan.Hosting;

/// <summary>
/// Persists general sessions so the human can return to a conversation after changing
/// repositories. They are intentionally not stored under the repository checkout.
/// </summary>
public sealed class WorkspaceSessionCatalog
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, and null properties
    /// are left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    /// <summary>
    /// One permit, so reads and writes within this instance run one at a time; the lock file lease
    /// covers other processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkspaceSessionCatalog(MileVanDataPaths paths) => _path = paths.SessionIndexPath;

    /// <summary>Raised after a successful mutation so an open console can refresh its list.</summary>
    public event Action? Changed;

    /// <summary>
    /// When a repository filter is given, both sides are normalized and compared
    /// case-insensitively, so "C:\repo\" and "c:\Repo" match; results are newest activity first
    /// either way.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceSessionInfo>> ListAsync(string? repositoryRoot = null, CancellationToken ct = default)
    {
        IEnumerable<WorkspaceSessionInfo> sessions = (await LoadAsync(ct).ConfigureAwait(false)).Sessions;
        if (!string.IsNullOrWhiteSpace(repositoryRoot))
        {
            var root = Normalize(repositoryRoot);
            sessions = sessions.Where(s => string.Equals(Normalize(s.RepositoryRoot), root, StringComparison.OrdinalIgnoreCase));
        }

        return sessions.OrderByDescending(s => s.LastActivityUtc).ToList();
    }

    /// <summary>
    /// Reads the whole index on every call and returns null when no session has the id.
    /// </summary>
    public async Task<WorkspaceSessionInfo?> GetAsync(string id, CancellationToken ct = default)
        => (await LoadAsync(ct).ConfigureAwait(false)).Sessions.FirstOrDefault(s => s.Id == id);

    /// <summary>Repositories remembered from recent workspace use, most recent first.</summary>
    public async Task<IReadOnlyList<string>> RecentRepositoriesAsync(CancellationToken ct = default)
        => (await LoadAsync(ct).ConfigureAwait(false)).RecentRepositories.ToList();

    /// <summary>
    /// The id is a GUID in "N" form, 32 hex digits with no dashes; a blank title becomes "New
    /// session", which TouchAsync later replaces from a title hint.
    /// </summary>
    public async Task<WorkspaceSessionInfo> CreateAsync(string repositoryRoot, string? title = null, string? laneName = null, CancellationToken ct = default, string? model = null,
        string? parentSessionId = null, string? workingRoot = null, string? permissionMode = null)
    {
        var root = Normalize(repositoryRoot);
        var now = DateTime.UtcNow;
        var session = new WorkspaceSessionInfo(Guid.NewGuid().ToString("N"), string.IsNullOrWhiteSpace(title) ? "New session" : title.Trim(), root, now, now, laneName)
        {
            Selection = new SessionModelSelection { Route = laneName, Model = model }
        };
        // A per-lane choice is seeded only when both lane and model are given, e.g. lane "fast"
        // with model " m1 " gives {"fast": "m1"}.
        session.ModelChoices = string.IsNullOrWhiteSpace(laneName) || string.IsNullOrWhiteSpace(model)
            ? []
            : new(StringComparer.OrdinalIgnoreCase) { [laneName] = model.Trim() };
        session.ParentSessionId = parentSessionId;
        // A delegation child is internal: it must never surface as its own chat entry.
        session.Temporary = parentSessionId is not null;
        session.WorkingRoot = string.IsNullOrWhiteSpace(workingRoot) ? null : Normalize(workingRoot);
        session.PermissionMode = permissionMode;
        await MutateAsync(doc =>
        {
            doc.Sessions.Add(session);
            // Creating a session also moves its repository to the front of the recent list.
            Touch(doc.RecentRepositories, root);
        }, ct).ConfigureAwait(false);
        return session;
    }

    /// <summary>Remembers a repository as recently used without creating a session in it.</summary>
    public Task RememberRepositoryAsync(string repositoryRoot, CancellationToken ct = default)
        => MutateAsync(doc => Touch(doc.RecentRepositories, Normalize(repositoryRoot)), ct);

    /// <summary>
    /// Appends the prepared fork atomically after prepare succeeds. The method preserves
    /// every existing session bit-for-bit, including active-route model choices.
    /// </summary>
    internal async Task<WorkspaceSessionInfo> PublishForkAsync(string sourceId,
        Func<WorkspaceSessionInfo, WorkspaceSessionInfo, Task> prepare, CancellationToken ct)
    {
        // prepare runs while the semaphore is held, and SemaphoreSlim is not reentrant, so prepare
        // must not call other methods of this catalog or it will wait forever.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        WorkspaceSessionInfo fork;
        try
        {
            using var _ = await AcquireLeaseAsync(ct).ConfigureAwait(false);
            var doc = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            var source = doc.Sessions.FirstOrDefault(s => s.Id == sourceId)
                ?? throw new InvalidOperationException("The source session no longer exists.");
            if (source.ParentSessionId is not null)
                throw new InvalidOperationException("Fork a main conversation, rather than an agent's session.");
            var now = DateTime.UtcNow;
            // The with-copy keeps every other field of the source; ModelChoices gets its own
            // dictionary so later choices on the fork leave the source's map alone.
            fork = source with
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = "Fork: " + source.Title,
                CreatedUtc = now,
                LastActivityUtc = now,
                ForkedFromSessionId = source.Id,
                ModelChoices = new(source.ModelChoices, StringComparer.OrdinalIgnoreCase),
            };
            await prepare(source, fork).ConfigureAwait(false);
            // Checked after prepare so a request cancelled during preparation publishes nothing;
            // if prepare throws, no fork is added and the file is untouched.
            ct.ThrowIfCancellationRequested();
            doc.Sessions.Add(fork);
            // No directory creation is needed here because AcquireLeaseAsync has already created
            // it; the finally removes a leftover temp file if the write or move fails.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(doc, Json), ct).ConfigureAwait(false);
                File.Move(temp, _path, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { _gate.Release(); }
        // Raised outside the semaphore so handlers can call back into the catalog without
        // blocking.
        Changed?.Invoke();
        return fork;
    }

    /// <summary>
    /// Idempotently registers a session under a caller-supplied id, so a recorded
    /// conversation folder opens even in a repository the user never created a session
    /// in. No-op when the id already exists.
    /// </summary>
    public Task EnsureAsync(string id, string repositoryRoot, CancellationToken ct = default)
        => MutateAsync(doc =>
        {
            // The new entry gets an empty Selection rather than null, so
            // RestoreLegacySelectionAsync treats it as already typed and leaves it alone.
            if (!doc.Sessions.Any(s => s.Id == id))
            {
                doc.Sessions.Add(new WorkspaceSessionInfo(
                    id, "New session", Normalize(repositoryRoot), DateTime.UtcNow, DateTime.UtcNow, null)
                {
                    Selection = new()
                });
            }
        }, ct);

    /// <summary>Stops listing a repository as recently used. Sessions there stay intact.</summary>
    public Task ForgetRepositoryAsync(string repositoryRoot, CancellationToken ct = default)
        => MutateAsync(doc => doc.RecentRepositories.RemoveAll(r => string.Equals(r, Normalize(repositoryRoot), StringComparison.OrdinalIgnoreCase)), ct);

    public Task RenameAsync(string id, string title, CancellationToken ct = default)
        => Update(id, s => s with { Title = string.IsNullOrWhiteSpace(title) ? s.Title : title.Trim() }, ct);

    /// <summary>
    /// The lane prefers the stored Selection route, then the argument, then the old lane; the title
    /// changes only while it is still "New session" and the hint is not blank.
    /// </summary>
    public Task TouchAsync(string id, string? laneName = null, string? titleHint = null, CancellationToken ct = default)
        => Update(id, s => s with
        {
            LastActivityUtc = DateTime.UtcNow,
            LaneName = s.Selection?.Route ?? laneName ?? s.LaneName,
            Title = s.Title == "New session" && !string.IsNullOrWhiteSpace(titleHint) ? TitleFrom(titleHint) : s.Title
        }, ct);

    /// <summary>
    /// An unknown id removes nothing, but the index is still rewritten and Changed still fires.
    /// </summary>
    public Task DeleteAsync(string id, CancellationToken ct = default)
        => MutateAsync(doc => doc.Sessions.RemoveAll(s => s.Id == id), ct);

    public Task SetTemporaryAsync(string id, bool temporary, CancellationToken ct = default)
        => Update(id, s => s with { Temporary = temporary }, ct);

    /// <summary>
    /// Lane keys compare case-insensitively, so a choice for "Fast" replaces one stored under
    /// "fast"; the lane also becomes the session's active lane.
    /// </summary>
    public Task SetModelAsync(string id, string lane, string model, CancellationToken ct = default)
        => Update(id, s =>
        {
            var choices = new Dictionary<string, string>(s.ModelChoices, StringComparer.OrdinalIgnoreCase) { [lane] = model };
            return s with
            {
                ModelChoices = choices,
                LaneName = lane,
                Selection = ModelSelectionPolicy.UserChoice(s.Selection ?? new(), lane, model),
            };
        }, ct);

    public Task SetUserLaneAsync(string id, string lane, string model, CancellationToken ct = default)
        => SetModelAsync(id, lane, model, ct);

    /// <summary>
    /// Repairs an old per-lane choice only when the active lane has never been assessed.
    /// Existing typed selections are returned unchanged.
    /// </summary>
    public async Task<WorkspaceSessionInfo?> RestoreLegacySelectionAsync(string id, string? activeLane,
        string? activeModel, CancellationToken ct = default)
    {
        // This read is lock-free and fast; the check is repeated inside Update because another
        // writer may set Selection before the lock is taken.
        var session = await GetAsync(id, ct).ConfigureAwait(false);
        if (session is null || session.Selection is not null)
            return session;
        // Reset so that if the id disappears before Update runs, the method returns null.
        session = null;
        await Update(id, current =>
        {
            if (current.Selection is not null)
                return session = current;
            // Example: no active lane given, LaneName "fast" and choices {"fast": "m1"} give Route
            // "fast", Model "m1"; with no lane at all, Route and Model stay null but the
            // assessment is still marked complete.
            var hasRequestedModel = !string.IsNullOrWhiteSpace(activeLane) && !string.IsNullOrWhiteSpace(activeModel);
            var lane = hasRequestedModel ? activeLane : current.LaneName;
            var choices = new Dictionary<string, string>(current.ModelChoices, StringComparer.OrdinalIgnoreCase);
            var model = hasRequestedModel ? activeModel : lane is not null && choices.TryGetValue(lane, out var chosen) ? chosen : null;
            if (lane is not null && model is not null)
                choices[lane] = model;
            var migrated = current with { LaneName = lane, ModelChoices = choices };
            migrated.Selection = new SessionModelSelection {
                Route = lane,
                Model = model,
                InitialAssessmentComplete = true,
            };
            return session = migrated;
        }, ct).ConfigureAwait(false);
        return session;
    }

    /// <summary>Applies a route assessment only if the structured revision still matches.</summary>
    public async Task<bool> TrySetSelectionAsync(string id, long revision, SessionModelSelection selection,
        CancellationToken ct = default)
    {
        // Optimistic check: with a stored revision of 4, a caller passing 4 applies and leaves 5,
        // and a second caller still holding 4 gets false; a null Selection also gives false.
        var applied = false;
        await Update(id, current =>
        {
            var now = current.Selection;
            if (now is null || now.Revision != revision)
                return current;
            applied = true;
            var choices = new Dictionary<string, string>(current.ModelChoices, StringComparer.OrdinalIgnoreCase);
            // A per-lane choice is recorded only when the assessment names both a route and a
            // model.
            if (selection.Route is { } route && selection.Model is { } model)
                choices[route] = model;
            return current with
            {
                Selection = selection with { Revision = revision + 1 },
                LaneName = selection.Route ?? current.LaneName,
                ModelChoices = choices
            };
        }, ct).ConfigureAwait(false);
        return applied;
    }

    /// <summary>
    /// Queues a route re-assessment: bumps the selection revision, clears the user
    /// choice and marks the selection as an automatic conversation choice awaiting
    /// reassessment. A no-op for sessions that do not exist.
    /// </summary>
    public Task RequestReassessmentAsync(string id, CancellationToken ct = default)
        => Update(id, s => s with
        {
            Selection = (s.Selection ?? new()) with
            {
                Revision = (s.Selection?.Revision ?? 0) + 1,
                UserSelected = false,
                Origin = ModelSelectionOrigin.AutoConversation,
                Reassessment = ModelReassessment.Requested
            }
        }, ct);

    /// <summary>
    /// Takes the first line of the trimmed text; a line over 60 characters keeps 57 characters plus
    /// "...", so an 80-character line becomes 60 characters, or fewer if trailing spaces are
    /// trimmed.
    /// </summary>
    public static string TitleFrom(string text)
    {
        // The second Trim strips the carriage return left by Windows line endings.
        var firstLine = text.Trim().Split('\n')[0].Trim();
        return firstLine.Length <= 60 ? firstLine : firstLine[..57].TrimEnd() + "...";
    }

    /// <summary>
    /// A missing id leaves the document unchanged, but MutateAsync still rewrites the file and
    /// raises Changed.
    /// </summary>
    private async Task Update(string id, Func<WorkspaceSessionInfo, WorkspaceSessionInfo> change, CancellationToken ct)
    {
        await MutateAsync(doc =>
        {
            var index = doc.Sessions.FindIndex(s => s.Id == id);
            if (index >= 0) doc.Sessions[index] = change(doc.Sessions[index]);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reloading after the lease is taken means changes written by other hosts are included rather
    /// than overwritten; if change throws, nothing is written and Changed is not raised.
    /// </summary>
    private async Task MutateAsync(Action<Document> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var _ = await AcquireLeaseAsync(ct).ConfigureAwait(false);
            var document = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            change(document);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(document, Json), ct).ConfigureAwait(false);
            // Writing to a temp file and moving it over the index means readers see either the old
            // file or the new one, never a partial write.
            File.Move(temp, _path, overwrite: true);
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Takes only the semaphore, not the lease; the move-based writes keep the file whole while it
    /// is read.
    /// </summary>
    private async Task<Document> LoadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await LoadUnlockedAsync(ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<Document> LoadUnlockedAsync(CancellationToken ct)
    {
        // A missing file is a first run and yields an empty index.
        if (!File.Exists(_path))
            return new Document();
        // A file containing JSON null ends up here; malformed JSON instead throws from the
        // deserializer.
        return JsonSerializer.Deserialize<Document>(await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false), Json)
               ?? throw new InvalidDataException("Session index is empty or invalid.");
    }

    /// <summary>
    /// Serializes mutations across hosts. Interleaving two read-modify-write
    /// operations would silently discard a session or selection.
    /// </summary>
    private async Task<FileStream> AcquireLeaseAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open fail with IOException while another holder has the
                // lock file; the caller releases the lease by disposing the stream.
                return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < until)
            {
                await Task.Delay(25, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Removes duplicates case-insensitively, puts the root first and caps the list at 20, so
    /// adding a new root to a full list drops the oldest entry.
    /// </summary>
    private static void Touch(List<string> recent, string root)
    {
        recent.RemoveAll(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, root);
        if (recent.Count > 20) recent.RemoveRange(20, recent.Count - 20);
    }

    /// <summary>
    /// Relative paths resolve against the current directory, and trailing separators are trimmed so
    /// "repo/" and "repo" compare equal.
    /// </summary>
    private static string Normalize(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// The on-disk shape of the index, written as "sessions" and "recentRepositories" under the
    /// camelCase naming.
    /// </summary>
    private sealed class Document
    {
        public List<WorkspaceSessionInfo> Sessions { get; set; } = [];

        public List<string> RecentRepositories { get; set; } = [];
    }
}
