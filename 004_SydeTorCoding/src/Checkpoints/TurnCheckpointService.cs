/*
 * Records and takes back what each turn of a conversation did to a git working tree by keeping
 * snapshot commits under per-turn refs. BeginAsync snapshots the tree before the turn,
 * CompleteAsync snapshots it again and diffs the two, and PreviewUndoAsync and UndoAsync use
 * PlanAsync to compare both snapshots with the files on disk before writing anything. Snapshots go
 * through a temporary index, so the real index, HEAD and the branch stay as they were. Every git
 * call goes through RunAsync, which throws InvalidOperationException on a non-zero exit; the
 * public methods catch it and return a status with git's message instead.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace SydeTor.Coding.Checkpoints;

/// <summary>
/// Turn-boundary checkpoints in the workspace's git repository. Before a turn the whole working
/// tree (untracked files included, ignored ones left out) is written as a commit under
/// <c>refs/checkpoints/&lt;conversation&gt;/&lt;checkpoint&gt;/before</c>; after it the same again as
/// <c>.../after</c>. The difference is what the turn changed, and undo writes the pre-turn bytes
/// back. Neither HEAD, the branch nor the user's index is touched.
/// </summary>
public sealed class TurnCheckpointService(IOptions<CodingOptions> options)
{
    /// <summary>
    /// Every checkpoint ref lives below this root, as conversation/checkpoint/side, so one prefix
    /// covers a whole conversation or a single turn.
    /// </summary>
    private const string RefRoot = "refs/checkpoints/";

    /// <summary>Repositories each conversation took checkpoints in during this process.</summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _roots = new(StringComparer.Ordinal);

    /// <summary>Takes the pre-turn baseline of the repository that holds <paramref name="repositoryRoot"/>.</summary>
    public async Task<TurnCheckpointStart> BeginAsync(string repositoryRoot, string conversationId, CancellationToken ct)
    {
        // Only the not-a-repository case below passes true as the second argument; disabled and
        // failed snapshots pass false.
        if (!options.Value.Checkpoints.Enabled)
            return new(null, false, "turn checkpoints are turned off (Coding:Checkpoints:Enabled).");
        var top = await TopLevelAsync(repositoryRoot, ct).ConfigureAwait(false);
        if (top is null)
            return new(null, true, "the workspace is not a git repository.");
        try
        {
            var head = await HeadAsync(top, ct).ConfigureAwait(false);
            var baseline = await SnapshotAsync(top, head, ct).ConfigureAwait(false);
            // Seventeen digits of UTC time to the millisecond, then eight hex characters of a
            // GUID; the time prefix is what makes PruneAsync's ordinal sort put the oldest
            // checkpoints first.
            var id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8];
            // The ref keeps the snapshot commit reachable, so git does not garbage-collect it
            // before the turn completes or is undone.
            await GitTextAsync(top, ct, "update-ref", RefFor(conversationId, id, "before"), baseline).ConfigureAwait(false);
            // Registered only after the ref exists, so DeleteConversation never visits a
            // repository that got no ref.
            _roots.GetOrAdd(conversationId, _ => new(StringComparer.Ordinal))[top] = 0;
            return new(new TurnCheckpoint(top, conversationId, id, baseline, head), false, null);
        }
        catch (InvalidOperationException ex)
        {
            return new(null, false, "the pre-turn snapshot failed: " + ex.Message);
        }
    }

    /// <summary>Compares the baseline with the working tree now and keeps both for undo.</summary>
    public async Task<TurnCheckpointRecord> CompleteAsync(TurnCheckpoint checkpoint, CancellationToken ct)
    {
        var top = checkpoint.RepositoryRoot;
        try
        {
            // HEAD is read again because the turn may have committed or switched branches; the
            // after-snapshot gets the current HEAD as its parent.
            var head = await HeadAsync(top, ct).ConfigureAwait(false);
            var after = await SnapshotAsync(top, head, ct).ConfigureAwait(false);
            var changes = await DiffAsync(top, checkpoint.BaselineCommit, after, ct).ConfigureAwait(false);
            if (changes.Count == 0)
            {
                // Nothing to take back: the baseline is not kept.
                await DeleteRefsAsync(top, RefFor(checkpoint.ConversationId, checkpoint.CheckpointId, ""), ct).ConfigureAwait(false);
            }
            else
            {
                await GitTextAsync(top, ct, "update-ref", RefFor(checkpoint.ConversationId, checkpoint.CheckpointId, "after"), after).ConfigureAwait(false);
                // Pruning runs only when a new checkpoint was kept, since only then can the count
                // have grown past the limit.
                await PruneAsync(top, checkpoint.ConversationId, ct).ConfigureAwait(false);
            }
            // HeadMoved is true when HEAD now resolves to a different commit than before the turn,
            // including going from no commit to one.
            return new(checkpoint.CheckpointId, top, changes, head != checkpoint.Head);
        }
        catch (InvalidOperationException ex)
        {
            // A failed after-snapshot leaves the before ref in place and reports no changes, only
            // the reason.
            return new(checkpoint.CheckpointId, top, [], false, "the after-turn snapshot failed: " + ex.Message);
        }
    }

    /// <summary>Plans the undo of one checkpoint; writes nothing.</summary>
    public async Task<TurnUndoResult> PreviewUndoAsync(string repositoryRoot, string conversationId, string checkpointId, CancellationToken ct = default)
    {
        try
        {
            // The plan also carries the pre-turn tree for UndoAsync; a preview needs only its
            // result.
            return (await PlanAsync(repositoryRoot, conversationId, checkpointId, ct).ConfigureAwait(false)).Result;
        }
        catch (InvalidOperationException ex)
        {
            return new() { Status = TurnUndoStatus.Failed, Summary = "Could not read the turn's checkpoint: " + ex.Message };
        }
    }

    /// <summary>
    /// Writes the pre-turn content of every file the turn changed back, byte-exact, and deletes
    /// the files it created. Files changed since the turn follow <paramref name="mode"/>.
    /// </summary>
    public async Task<TurnUndoResult> UndoAsync(string repositoryRoot, string conversationId, string checkpointId, TurnUndoConflictMode mode, CancellationToken ct = default)
    {
        Plan plan;
        try
        {
            plan = await PlanAsync(repositoryRoot, conversationId, checkpointId, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            return new() { Status = TurnUndoStatus.Failed, Summary = "Could not read the turn's checkpoint: " + ex.Message };
        }
        var preview = plan.Result;
        // Only Ready and Conflicted plans go on to write; in Fail mode a plan with conflicts comes
        // back unchanged, still Conflicted.
        if (preview.Status is not (TurnUndoStatus.Ready or TurnUndoStatus.Conflicted)
            || preview.Conflicts.Count > 0 && mode == TurnUndoConflictMode.Fail)
            return preview;

        string? backup = null;
        if (preview.Conflicts.Count > 0 && mode == TurnUndoConflictMode.Overwrite)
        {
            // The content about to be replaced was never part of a checkpoint: save it first.
            backup = RefFor(conversationId, checkpointId, "replaced");
            // The backup is a full snapshot of the current tree, parented on the current HEAD like
            // the turn snapshots, so the replaced edits can be recovered from the "replaced" ref.
            var head = await HeadAsync(plan.Root, ct).ConfigureAwait(false);
            var current = await SnapshotAsync(plan.Root, head, ct).ConfigureAwait(false);
            await GitTextAsync(plan.Root, ct, "update-ref", backup, current).ConfigureAwait(false);
        }

        List<string> restored = [], deleted = [], kept = [];
        foreach (var change in preview.Changes)
        {
            // Paths already matching their pre-turn content are neither rewritten nor reported as
            // restored.
            if (preview.AlreadyRestored.Contains(change.Path))
                continue;
            if (mode == TurnUndoConflictMode.Skip && preview.Conflicts.Contains(change.Path))
            {
                kept.Add(change.Path);
                continue;
            }
            // Change paths come from git with forward slashes and are relative to the repository
            // top.
            var full = Path.Combine(plan.Root, change.Path);
            if (plan.Before.TryGetValue(change.Path, out var entry))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                // Deleted first, so a link the turn left in its place is replaced, not written through.
                if (File.Exists(full))
                    File.Delete(full);
                // cat-file with --filters applies the repository's conversion filters, such as
                // line-ending rules, so the bytes match what a checkout of that path would write.
                var content = await RunAsync(plan.Root, null, null, ct, "cat-file", "--filters", plan.BeforeCommit + ":" + change.Path).ConfigureAwait(false);
                // Git mode 120000 marks a symbolic link whose blob holds the link target, so the
                // link is recreated rather than a file with that text.
                if (entry.Mode == "120000")
                {
                    File.CreateSymbolicLink(full, Encoding.UTF8.GetString(content));
                }
                else
                {
                    await File.WriteAllBytesAsync(full, content, ct).ConfigureAwait(false);
                    // For 100755 entries the execute bits for user, group and others are added to
                    // whatever mode the new file received; Windows has no such bits.
                    if (entry.Mode == "100755" && !OperatingSystem.IsWindows())
                        File.SetUnixFileMode(full, File.GetUnixFileMode(full) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }
                restored.Add(change.Path);
            }
            else
            {
                // A path missing from the pre-turn tree was created by the turn, so undoing it
                // means removing it.
                File.Delete(full);
                deleted.Add(change.Path);
            }
        }

        // Example: two restored and one deleted gives "restored 2 files, deleted 1 file".
        var done = $"restored {Files(restored.Count)}, deleted {Files(deleted.Count)}";
        return preview with
        {
            Status = kept.Count == 0 ? TurnUndoStatus.Undone : TurnUndoStatus.Partial,
            Summary = kept.Count == 0
                ? $"Undid the turn: {done}."
                : $"Undid part of the turn: {done}; kept {Files(kept.Count)} changed since the turn.",
            Restored = restored,
            Deleted = deleted,
            Kept = kept,
            BackupRef = backup,
        };
    }

    /// <summary>Removes every checkpoint of a conversation from the repository that holds <paramref name="repositoryRoot"/>.</summary>
    public async Task DeleteConversationAsync(string repositoryRoot, string conversationId, CancellationToken ct = default)
    {
        // The given directory may be anywhere inside the repository; refs are deleted from the
        // repository top it resolves to.
        var top = await TopLevelAsync(repositoryRoot, ct).ConfigureAwait(false);
        if (top is null)
            return;
        // Removes both sides of every checkpoint of the conversation at once, since the prefix
        // ends at the conversation segment.
        await DeleteRefsAsync(top, RefRoot + RefName(conversationId) + "/", ct).ConfigureAwait(false);
        if (_roots.TryGetValue(conversationId, out var roots))
            roots.TryRemove(top, out _);
    }

    /// <summary>Removes every checkpoint of a conversation from the repositories it took them in during this process.</summary>
    public void DeleteConversation(string conversationId)
    {
        // Removing the entry first means a second call for the same conversation finds nothing and
        // returns.
        if (!_roots.TryRemove(conversationId, out var roots))
            return;
        foreach (var root in roots.Keys)
            DeleteRefsAsync(root, RefRoot + RefName(conversationId) + "/", CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Mode and object id of one path in a snapshot tree, as ls-tree reports them.
    /// </summary>
    private sealed record TreeEntry(string Mode, string Blob);

    /// <summary>
    /// Root is the resolved repository top; BeforeCommit and Before are what UndoAsync reads the
    /// pre-turn content and modes from.
    /// </summary>
    private sealed record Plan(string Root, string BeforeCommit, IReadOnlyDictionary<string, TreeEntry> Before, TurnUndoResult Result);

    private async Task<Plan> PlanAsync(string repositoryRoot, string conversationId, string checkpointId, CancellationToken ct)
    {
        var top = await TopLevelAsync(repositoryRoot, ct).ConfigureAwait(false);
        // Each lookup runs only if the previous one succeeded; a turn with no changes, or one
        // pruned or deleted, has no refs left and ends up Unavailable.
        var before = top is null ? null : await ResolveAsync(top, RefFor(conversationId, checkpointId, "before"), ct).ConfigureAwait(false);
        var after = before is null ? null : await ResolveAsync(top!, RefFor(conversationId, checkpointId, "after"), ct).ConfigureAwait(false);
        if (top is null || before is null || after is null)
            return new(top ?? repositoryRoot, "", new Dictionary<string, TreeEntry>(),
                new() { Status = TurnUndoStatus.Unavailable, Summary = "The checkpoint of that turn is no longer stored." });

        var changes = await DiffAsync(top, before, after, ct).ConfigureAwait(false);
        var beforeTree = await TreeAsync(top, before, ct).ConfigureAwait(false);
        var afterTree = await TreeAsync(top, after, ct).ConfigureAwait(false);
        // Only files that exist can be hashed; a missing path keeps a null current hash below.
        var present = changes.Select(c => c.Path).Where(p => File.Exists(Path.Combine(top, p))).ToList();
        // hash-object --stdin-paths prints one object id per input path in the same order, which
        // is what lets Zip pair them back up.
        var hashes = present.Count == 0 ? []
            : (await GitInputAsync(top, ct, string.Join('\n', present) + "\n", "hash-object", "--stdin-paths").ConfigureAwait(false))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var current = present.Zip(hashes).ToDictionary(p => p.First, p => p.Second, StringComparer.Ordinal);

        List<string> conflicts = [], restoredAlready = [];
        foreach (var change in changes)
        {
            // Example: a file the turn created and that is now gone has a null current hash and no
            // entry in the pre-turn tree, so null equals null and it counts as already restored.
            var now = current.GetValueOrDefault(change.Path);
            if (now == beforeTree.GetValueOrDefault(change.Path)?.Blob)
                restoredAlready.Add(change.Path);
            else if (now != afterTree.GetValueOrDefault(change.Path)?.Blob)
                conflicts.Add(change.Path);
        }
        // Example: five changes of which two already match the pre-turn content leave three
        // pending.
        var pending = changes.Count - restoredAlready.Count;
        var result = new TurnUndoResult
        {
            Status = pending == 0 ? TurnUndoStatus.NothingToUndo
                : conflicts.Count > 0 ? TurnUndoStatus.Conflicted
                : TurnUndoStatus.Ready,
            Summary = pending == 0 ? "Nothing to undo: the files are already as they were before the turn."
                : conflicts.Count > 0 ? $"Undo takes back {Files(pending)}; {Files(conflicts.Count)} changed since the turn."
                : $"Undo takes back {Files(pending)}.",
            Changes = changes,
            Conflicts = conflicts,
            AlreadyRestored = restoredAlready,
        };
        return new(top, before, beforeTree, result);
    }

    private static string Files(int count) => count == 1 ? "1 file" : count + " files";

    /// <summary>Writes the working tree as it is (what <c>git add -A</c> would stage) as a commit, through a copy of the index.</summary>
    private async Task<string> SnapshotAsync(string top, string? head, CancellationToken ct)
    {
        // A unique temporary index per call keeps parallel snapshots and the user's own index
        // apart.
        var index = Path.Combine(Path.GetTempPath(), "checkpoint-index-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A copy of the real index lets git skip rehashing files whose stat data did not change.
            var real = Path.GetFullPath((await GitTextAsync(top, ct, "rev-parse", "--git-path", "index").ConfigureAwait(false)).Trim(), top);
            // In a repository with no index yet, git add starts from an empty index instead.
            if (File.Exists(real))
                File.Copy(real, index);
            var env = new Dictionary<string, string> { ["GIT_INDEX_FILE"] = index };
            // add -A on "." stages new, changed and removed files while honouring ignore rules,
            // all into the temporary index only.
            await RunAsync(top, env, null, ct, "add", "-A", "--", ".").ConfigureAwait(false);
            var tree = Encoding.UTF8.GetString(await RunAsync(top, env, null, ct, "write-tree").ConfigureAwait(false)).Trim();
            // Fixed author and committer identity lets commit-tree work even where no user
            // identity is configured.
            env["GIT_AUTHOR_NAME"] = env["GIT_COMMITTER_NAME"] = "turn checkpoint";
            env["GIT_AUTHOR_EMAIL"] = env["GIT_COMMITTER_EMAIL"] = "checkpoint@localhost";
            // With an unborn HEAD the snapshot commit has no parent.
            string[] args = head is null
                ? ["commit-tree", tree, "-m", "turn checkpoint"]
                : ["commit-tree", tree, "-p", head, "-m", "turn checkpoint"];
            return Encoding.UTF8.GetString(await RunAsync(top, env, null, ct, args).ConfigureAwait(false)).Trim();
        }
        finally
        {
            // The temporary index is removed whether the snapshot succeeded or threw.
            File.Delete(index);
        }
    }

    private async Task<IReadOnlyList<TurnFileChange>> DiffAsync(string top, string before, string after, CancellationToken ct)
    {
        // With -z and --name-status the output alternates status and path, NUL-separated;
        // --no-renames turns a rename into a D and an A so each record has one path.
        var fields = (await GitTextAsync(top, ct, "diff-tree", "-r", "-z", "--no-renames", "--name-status", before, after).ConfigureAwait(false))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        var changes = new List<TurnFileChange>();
        // Example: "M\0a.cs\0A\0b.txt\0" yields a.cs Modified and b.txt Created; any status letter
        // other than A or D counts as Modified.
        for (var i = 0; i + 1 < fields.Length; i += 2)
        {
            changes.Add(new(fields[i + 1], fields[i][0] switch
            {
                'A' => TurnFileChangeKind.Created,
                'D' => TurnFileChangeKind.Deleted,
                _ => TurnFileChangeKind.Modified,
            }));
        }
        return changes;
    }

    private async Task<Dictionary<string, TreeEntry>> TreeAsync(string top, string commit, CancellationToken ct)
    {
        // Each record: "<mode> <type> <object>\t<path>".
        var tree = new Dictionary<string, TreeEntry>(StringComparer.Ordinal);
        foreach (var line in (await GitTextAsync(top, ct, "ls-tree", "-r", "-z", commit).ConfigureAwait(false)).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first tab separates the header from the path, and -z keeps paths unquoted,
            // so a path may itself contain spaces.
            var tab = line.IndexOf('\t');
            var parts = line[..tab].Split(' ');
            tree[line[(tab + 1)..]] = new(parts[0], parts[2]);
        }
        return tree;
    }

    /// <summary>Keeps the newest <see cref="TurnCheckpointOptions.MaxTurns"/> checkpoints of the conversation.</summary>
    private async Task PruneAsync(string top, string conversationId, CancellationToken ct)
    {
        var prefix = RefRoot + RefName(conversationId) + "/";
        // Each ref name is cut back to its checkpoint segment and deduplicated, since one
        // checkpoint has before and after refs.
        var ids = (await GitTextAsync(top, ct, "for-each-ref", "--format=%(refname)", prefix).ConfigureAwait(false))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(name => name[prefix.Length..].Split('/')[0])
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        // MaxTurns below 1 is treated as 1. Example: 53 checkpoints with MaxTurns 50 deletes the 3
        // that sort first, the oldest.
        foreach (var id in ids.Take(Math.Max(0, ids.Count - Math.Max(1, options.Value.Checkpoints.MaxTurns))))
            await DeleteRefsAsync(top, prefix + id + "/", ct).ConfigureAwait(false);
    }

    private async Task DeleteRefsAsync(string top, string prefix, CancellationToken ct)
    {
        // for-each-ref matches a pattern ending in a slash as a prefix, so every ref below it is
        // listed.
        var names = (await GitTextAsync(top, ct, "for-each-ref", "--format=%(refname)", prefix).ConfigureAwait(false))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // All deletions go to one update-ref --stdin process, one "delete" line per ref.
        if (names.Length > 0)
            await GitInputAsync(top, ct, string.Concat(names.Select(name => "delete " + name + "\n")), "update-ref", "--stdin").ConfigureAwait(false);
    }

    private async Task<string?> TopLevelAsync(string directory, CancellationToken ct)
    {
        // A missing directory cannot be a git working directory, so git is not started.
        if (!Directory.Exists(directory))
            return null;
        try
        {
            // Any git failure, such as a directory outside a repository, yields null instead of an
            // exception.
            return Path.GetFullPath((await GitTextAsync(directory, ct, "rev-parse", "--show-toplevel").ConfigureAwait(false)).Trim());
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null for a repository with no commits yet.
    /// </summary>
    private Task<string?> HeadAsync(string top, CancellationToken ct) => ResolveAsync(top, "HEAD", ct);

    private async Task<string?> ResolveAsync(string top, string name, CancellationToken ct)
    {
        try
        {
            // The ^{commit} suffix requires the name to resolve to a commit, and --verify -q makes
            // git exit non-zero without a message when it does not, which becomes null here.
            return (await GitTextAsync(top, ct, "rev-parse", "--verify", "-q", name + "^{commit}").ConfigureAwait(false)).Trim();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: conversation "c1", checkpoint "x", side "after" gives refs/checkpoints/c1/x/after.
    /// </summary>
    private static string RefFor(string conversationId, string checkpointId, string side) =>
        RefRoot + RefName(conversationId) + "/" + RefName(checkpointId) + "/" + side;

    /// <summary>Ids made of letters, digits, '-' and '_' name their ref as they are; any other id by its hash.</summary>
    private static string RefName(string id) =>
        id.Length > 0 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? id
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32].ToLowerInvariant();

    private async Task<string> GitTextAsync(string directory, CancellationToken ct, params string[] args) =>
        Encoding.UTF8.GetString(await RunAsync(directory, null, null, ct, args).ConfigureAwait(false));

    private async Task<string> GitInputAsync(string directory, CancellationToken ct, string input, params string[] args) =>
        Encoding.UTF8.GetString(await RunAsync(directory, null, input, ct, args).ConfigureAwait(false));

    /// <summary>Runs git and returns its raw output; a non-zero exit throws <see cref="InvalidOperationException"/> with git's message.</summary>
    private async Task<byte[]> RunAsync(string directory, IReadOnlyDictionary<string, string>? environment, string? input, CancellationToken ct, params string[] args)
    {
        // A configured executable is used only if that file exists; otherwise "git" is looked up
        // on the PATH.
        var git = options.Value.GitExecutable is { Length: > 0 } configured && File.Exists(configured) ? configured : "git";
        var start = new ProcessStartInfo(git)
        {
            WorkingDirectory = directory,
            RedirectStandardInput = input is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument separately, so paths and ref names need no quoting.
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            start.Environment[key] = value;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("git could not be started.");
        using var output = new MemoryStream();
        // Both output streams are read while git runs, so a full pipe cannot block the process
        // before it exits.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output, ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        try
        {
            if (input is not null)
            {
                // Closing stdin after writing gives git end of input; commands that read paths or
                // update-ref lines wait for it.
                await process.StandardInput.BaseStream.WriteAsync(Encoding.UTF8.GetBytes(input), ct).ConfigureAwait(false);
                process.StandardInput.Close();
            }
            await Task.WhenAll(copy, error, process.WaitForExitAsync(ct)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation git and any child processes are killed before the cancellation is
            // rethrown; a process that already exited is ignored.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }
        // git's stderr text is the exception message when it has any, otherwise the subcommand
        // name and exit status.
        if (process.ExitCode != 0)
            throw new InvalidOperationException((await error.ConfigureAwait(false)).Trim() is { Length: > 0 } message
                ? message
                : $"git {args[0]} exited with status {process.ExitCode}.");
        return output.ToArray();
    }
}
