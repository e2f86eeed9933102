using System.Text.Json;
using SydeTor.Chat.Components;

namespace MileVan.App.Services;

/// <summary>What a change review does: review the task's changes, or assess the workspace against its goal.</summary>
public enum CodingReviewMode
{
    Review,
    Assessment,
}

/// <summary>Where a change review stands.</summary>
public enum CodingReviewState
{
    Running,
    Finished,
    Failed,
    Cancelled,
}

/// <summary>
/// One review of a task's changes: the task, its epoch and goal, the checkout and the file revisions
/// it read, the reviewers asked, and how it ended.
/// </summary>
public sealed record CodingReviewRun(
    string RunId,
    string TaskId,
    long Epoch,
    Guid? GoalId,
    string RepositoryRoot,
    CodingReviewMode Mode,
    IReadOnlyList<ChangedFile> Files,
    IReadOnlyList<string> Reviewers)
{
    public CodingReviewState State { get; init; } = CodingReviewState.Running;

    /// <summary>The reviewers' answers once finished.</summary>
    public string? Result { get; init; }

    /// <summary>Why the review failed.</summary>
    public string? Error { get; init; }

    /// <summary>Whether the run read <paramref name="relativePath"/> at exactly these committed and working bytes.</summary>
    public bool Covers(string relativePath, string? previousSha256, string? sha256) =>
        Files.Any(f => f.RelativePath == relativePath && f.PreviousSha256 == previousSha256 && f.Sha256 == sha256);
}

/// <summary>Who wrote a review thread or reply.</summary>
public enum ReviewThreadSource
{
    Human,
}

/// <summary>A reply to a review thread.</summary>
public sealed record ReviewThreadMessage(ReviewThreadSource Source, string Body, DateTimeOffset At);

/// <summary>One review thread on a file revision: its opening comment, replies and whether it was resolved.</summary>
public sealed record ReviewThread(string Id, ReviewThreadSource Source, string Body, DateTimeOffset At)
{
    public IReadOnlyList<ReviewThreadMessage> Replies { get; init; } = [];
    public bool Resolved { get; init; }
}

/// <summary>The threads of one file revision within one review run, oldest first.</summary>
public sealed record ReviewThreadRecord(IReadOnlyList<ReviewThread> Threads);

/// <summary>A thread read: the record (null when unavailable), and whether the log could not be read, was cut at the cap, or belongs to a cancelled run.</summary>
public sealed record ReviewThreadRead(ReviewThreadRecord? Record, bool Unavailable, bool Truncated, bool Cancelled);

/// <summary>A new thread to open.</summary>
public sealed record ReviewThreadCreate(ReviewThreadSource Source, string Body);

/// <summary>A thread to mark resolved.</summary>
public sealed record ReviewThreadResolve(string ThreadId, ReviewThreadSource Source);

/// <summary>A reply to add to a thread.</summary>
public sealed record ReviewThreadReply(string ThreadId, ReviewThreadSource Source, string Body);

/// <summary>How many of a file's review threads are open and how many resolved.</summary>
public sealed record ReviewThreadSummary(int Open, int Resolved)
{
    public static ReviewThreadSummary From(ReviewThreadRecord? record) =>
        new(record?.Threads.Count(t => !t.Resolved) ?? 0, record?.Threads.Count(t => t.Resolved) ?? 0);
}

/// <summary>
/// The app's change reviews: the latest run of each task checkout, kept while the app runs, and the
/// review threads that people open on a reviewed file, kept as lines of the task's event log.
/// </summary>
public sealed class CodingReviews
{
    private const string ThreadKind = "review-thread";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly Dictionary<(string Task, string Root), (CodingReviewRun Run, CancellationTokenSource Stop)> _runs = new();
    private readonly SemaphoreSlim _append = new(1, 1);

    /// <summary>The latest run of the task's checkout, while it belongs to <paramref name="epoch"/> and <paramref name="goalId"/>.</summary>
    public CodingReviewRun? Current(string taskId, long epoch, Guid? goalId, string repositoryRoot)
    {
        lock (_gate)
            return _runs.TryGetValue((taskId, repositoryRoot), out var entry)
                && entry.Run.Epoch == epoch && entry.Run.GoalId == goalId ? entry.Run : null;
    }

    /// <summary>
    /// Starts <paramref name="run"/> as the checkout's latest, cancelling one still running; its token
    /// ends with <paramref name="lifetime"/> or <see cref="Cancel"/>.
    /// </summary>
    public CancellationToken Begin(CodingReviewRun run, CancellationToken lifetime)
    {
        var stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        lock (_gate)
        {
            if (_runs.TryGetValue((run.TaskId, run.RepositoryRoot), out var previous)) previous.Stop.Cancel();
            _runs[(run.TaskId, run.RepositoryRoot)] = (run, stop);
        }
        return stop.Token;
    }

    /// <summary>Publishes how the run ended, unless a newer run replaced it or it was cancelled.</summary>
    public void Finish(string runId, string? result, string? error)
        => Update(runId, run => run.State != CodingReviewState.Running ? run
            : run with { State = error is null ? CodingReviewState.Finished : CodingReviewState.Failed, Result = result, Error = error });

    /// <summary>Cancels the run while it is running.</summary>
    public void Cancel(string runId)
        => Update(runId, run => run.State != CodingReviewState.Running ? run : run with { State = CodingReviewState.Cancelled });

    private void Update(string runId, Func<CodingReviewRun, CodingReviewRun> change)
    {
        lock (_gate)
        {
            var key = _runs.FirstOrDefault(e => e.Value.Run.RunId == runId).Key;
            if (key.Task is null) return;
            var (run, stop) = _runs[key];
            var next = change(run);
            if (next.State == CodingReviewState.Cancelled) stop.Cancel();
            _runs[key] = (next, stop);
        }
    }

    private bool IsCancelled(string runId)
    {
        lock (_gate)
            return _runs.Values.Any(e => e.Run.RunId == runId && e.Run.State == CodingReviewState.Cancelled);
    }

    /// <summary>
    /// The threads opened in run <paramref name="runId"/> on one file revision, at most
    /// <paramref name="maximumIssues"/> of them; a log that cannot be read gives an unavailable read.
    /// </summary>
    public ReviewThreadRead ReadCapped(
        string? eventLogPath, string runId, string repositoryRoot, string relativePath,
        string? previousSha256, string? sha256, int maximumIssues)
    {
        var cancelled = IsCancelled(runId);
        if (string.IsNullOrEmpty(eventLogPath)) return new(null, true, false, cancelled);
        var threads = new List<ReviewThread>();
        try
        {
            if (File.Exists(eventLogPath))
            {
                foreach (var line in File.ReadLines(eventLogPath))
                {
                    if (Parse(line) is not { } e || e.RunId != runId) continue;
                    var at = threads.FindIndex(t => t.Id == e.ThreadId);
                    if (e.Op == "create" && at < 0 && e.RepositoryRoot == repositoryRoot && e.Path == relativePath
                        && e.PreviousSha256 == previousSha256 && e.Sha256 == sha256)
                        threads.Add(new ReviewThread(e.ThreadId, e.Source, e.Body ?? "", e.At));
                    else if (e.Op == "reply" && at >= 0)
                        threads[at] = threads[at] with { Replies = [.. threads[at].Replies, new ReviewThreadMessage(e.Source, e.Body ?? "", e.At)] };
                    else if (e.Op == "resolve" && at >= 0)
                        threads[at] = threads[at] with { Resolved = true };
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new(null, true, false, cancelled);
        }
        return new(new ReviewThreadRecord(threads.Take(maximumIssues).ToList()), false, threads.Count > maximumIssues, cancelled);
    }

    /// <summary>Opens a thread on <paramref name="file"/> as <paramref name="run"/> read it.</summary>
    public Task CreateThreadAsync(string? eventLogPath, CodingReviewRun run, ChangedFile file, ReviewThreadCreate create, CancellationToken ct)
        => AppendAsync(eventLogPath, new ThreadEvent(ThreadKind, "create", run.RunId, Guid.NewGuid().ToString("N"),
            file.RepositoryRoot, file.RelativePath, file.PreviousSha256, file.Sha256, create.Source, create.Body, DateTimeOffset.UtcNow), ct);

    /// <summary>Marks a thread of <paramref name="run"/> resolved.</summary>
    public Task ResolveThreadAsync(string? eventLogPath, CodingReviewRun run, ReviewThreadResolve resolve, CancellationToken ct)
        => AppendAsync(eventLogPath, new ThreadEvent(ThreadKind, "resolve", run.RunId, resolve.ThreadId,
            null, null, null, null, resolve.Source, null, DateTimeOffset.UtcNow), ct);

    /// <summary>Adds a reply to a thread of <paramref name="run"/>.</summary>
    public Task ReplyAsync(string? eventLogPath, CodingReviewRun run, ReviewThreadReply reply, CancellationToken ct)
        => AppendAsync(eventLogPath, new ThreadEvent(ThreadKind, "reply", run.RunId, reply.ThreadId,
            null, null, null, null, reply.Source, reply.Body, DateTimeOffset.UtcNow), ct);

    private async Task AppendAsync(string? eventLogPath, ThreadEvent entry, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(eventLogPath))
            throw new InvalidOperationException("This task has no event log, so review threads cannot be kept.");
        if (IsCancelled(entry.RunId))
            throw new InvalidOperationException("This review was cancelled.");
        await _append.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(eventLogPath))!);
            await File.AppendAllTextAsync(eventLogPath, JsonSerializer.Serialize(entry, Json) + "\n", ct).ConfigureAwait(false);
        }
        finally { _append.Release(); }
    }

    /// <summary>A review-thread line of the log, or null for any other line.</summary>
    private static ThreadEvent? Parse(string line)
    {
        try
        {
            var entry = JsonSerializer.Deserialize<ThreadEvent>(line, Json);
            return entry is { Kind: ThreadKind, RunId: not null, ThreadId: not null } ? entry : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record ThreadEvent(
        string Kind, string Op, string RunId, string ThreadId, string? RepositoryRoot, string? Path,
        string? PreviousSha256, string? Sha256, ReviewThreadSource Source, string? Body, DateTimeOffset At);
}
