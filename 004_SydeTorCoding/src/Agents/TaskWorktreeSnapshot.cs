namespace SydeTor.Coding.Agents;

/// <summary>
/// The current changes of a source checkout, captured for a new task worktree: every tracked change as one
/// binary patch against the source's commit, and the chosen untracked files, held in a private scratch
/// folder until disposed.
/// </summary>
public sealed class TaskWorktreeSnapshot : IDisposable
{
    readonly string _folder;
    readonly TaskWorktreeSnapshotPreview _preview;
    readonly IReadOnlyList<string> _untracked;
    readonly byte[] _patch;

    TaskWorktreeSnapshot(string folder, TaskWorktreeSnapshotPreview preview, IReadOnlyList<string> untracked, byte[] patch)
    { _folder = folder; _preview = preview; _untracked = untracked; _patch = patch; }

    /// <summary>Lists the destination checkout's current changes; the new worktree must start at its commit.</summary>
    public static async Task<TaskWorktreeSnapshotPreview> PreviewAsync(TaskWorktreeChoices choices, TaskBranch branch, string scratchRoot, CancellationToken ct)
    {
        if (branch.Commit != choices.Destination.Commit)
            throw new InvalidOperationException("Current changes can be copied only into a worktree that starts at the source checkout's commit.");
        var source = choices.Destination.Path;
        var head = (await TaskWorktrees.GitAsync(source, ct, "rev-parse", "HEAD").ConfigureAwait(false)).Trim();
        if (head != choices.Destination.Commit) throw new InvalidOperationException("The source checkout moved. Refresh the worktree choices.");
        return new TaskWorktreeSnapshotPreview(source, head, await StatusAsync(source, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Captures the previewed changes, refusing when the source no longer shows exactly the previewed files or
    /// a chosen file is not one of its untracked files.
    /// </summary>
    public static async Task<TaskWorktreeSnapshot> CaptureAsync(TaskWorktreeChoices choices, TaskBranch? branch, TaskWorktreeSnapshotSelection selection, string scratchRoot, CancellationToken ct)
    {
        var preview = selection.Preview;
        if (branch is null || branch.Commit != preview.SourceCommit || preview.SourcePath != choices.Destination.Path)
            throw new InvalidOperationException("The preview belongs to another checkout or commit. Preview the current changes again.");
        await RequireUnchangedAsync(preview, ct).ConfigureAwait(false);
        var untracked = selection.Untracked.Distinct(StringComparer.Ordinal).ToArray();
        if (untracked.Any(path => !preview.Files.Contains(new TaskWorktreeSnapshotFile(path, '?', '?', true))))
            throw new InvalidOperationException("Choose untracked files from the preview.");
        var folder = Path.Combine(scratchRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var patch = await PatchAsync(preview.SourcePath, ct).ConfigureAwait(false);
            await File.WriteAllBytesAsync(Path.Combine(folder, "changes.patch"), patch, ct).ConfigureAwait(false);
            for (var i = 0; i < untracked.Length; i++)
                File.Copy(Path.Combine(preview.SourcePath, untracked[i]), Path.Combine(folder, i.ToString()));
            return new TaskWorktreeSnapshot(folder, preview, untracked, patch);
        }
        catch
        {
            Abstractions.IO.ManagedScratch.TryDeleteTree(folder);
            throw;
        }
    }

    /// <summary>Refuses when the source checkout's commit, tracked changes or chosen files differ from the capture.</summary>
    public async Task VerifySourceAsync(TaskWorktreeChoices choices, TaskBranch selected, CancellationToken ct)
    {
        if (selected.Commit != _preview.SourceCommit || choices.Destination.Path != _preview.SourcePath)
            throw new InvalidOperationException("The starting commit is not the one the changes were captured from.");
        await RequireUnchangedAsync(_preview, ct).ConfigureAwait(false);
        if (!(await PatchAsync(_preview.SourcePath, ct).ConfigureAwait(false)).AsSpan().SequenceEqual(_patch) || !await SameUntrackedAsync(_preview.SourcePath, ct).ConfigureAwait(false))
            throw new InvalidOperationException("The current changes changed after they were captured. Preview them again.");
    }

    /// <summary>
    /// Writes the captured changes into the new worktree, fenced by its snapshot owner until the returned
    /// publication is disposed.
    /// </summary>
    public async Task<Publication> ApplyAsync(TaskWorktreeBinding binding, CancellationToken ct)
    {
        var owner = binding.SnapshotOwner ?? throw new InvalidOperationException("The worktree has no snapshot owner.");
        var fence = await TaskWorktrees.FencePathAsync(binding.Worktree.Path, ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(fence, $"{owner.ProcessId} {owner.StartTicksUtc}", ct).ConfigureAwait(false);
        var publication = new Publication(this, binding, fence);
        try
        {
            if (_patch.Length > 0)
                await TaskWorktrees.GitAsync(binding.Worktree.Path, ct, "apply", "--index", "--binary", "--whitespace=nowarn", Path.Combine(_folder, "changes.patch")).ConfigureAwait(false);
            for (var i = 0; i < _untracked.Count; i++)
            {
                var target = Path.Combine(binding.Worktree.Path, _untracked[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(_folder, i.ToString()), target);
            }
            return publication;
        }
        catch
        {
            publication.Dispose();
            throw;
        }
    }

    /// <summary>Removes the scratch copy.</summary>
    public void Dispose() => Abstractions.IO.ManagedScratch.TryDeleteTree(_folder);

    /// <summary>Captured changes written into a new worktree; disposing it lifts the worktree's snapshot fence.</summary>
    public sealed class Publication : IDisposable
    {
        readonly TaskWorktreeSnapshot _snapshot;
        readonly TaskWorktreeBinding _binding;
        readonly string _fence;

        internal Publication(TaskWorktreeSnapshot snapshot, TaskWorktreeBinding binding, string fence) { _snapshot = snapshot; _binding = binding; _fence = fence; }

        /// <summary>Refuses unless the worktree holds exactly the captured tracked changes and untracked files.</summary>
        public async Task VerifyAsync(CancellationToken ct)
        {
            var patch = await PatchAsync(_binding.Worktree.Path, ct).ConfigureAwait(false);
            if (!patch.AsSpan().SequenceEqual(_snapshot._patch) || !await _snapshot.SameUntrackedAsync(_binding.Worktree.Path, ct).ConfigureAwait(false))
                throw new InvalidOperationException("The new worktree does not hold the captured changes.");
        }

        /// <summary>Lifts the fence.</summary>
        public void Dispose() => File.Delete(_fence);
    }

    async Task<bool> SameUntrackedAsync(string checkout, CancellationToken ct)
    {
        for (var i = 0; i < _untracked.Count; i++)
        {
            var path = Path.Combine(checkout, _untracked[i]);
            if (!File.Exists(path)) return false;
            var copy = await File.ReadAllBytesAsync(Path.Combine(_folder, i.ToString()), ct).ConfigureAwait(false);
            if (!(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)).AsSpan().SequenceEqual(copy)) return false;
        }
        return true;
    }

    static async Task RequireUnchangedAsync(TaskWorktreeSnapshotPreview preview, CancellationToken ct)
    {
        var head = (await TaskWorktrees.GitAsync(preview.SourcePath, ct, "rev-parse", "HEAD").ConfigureAwait(false)).Trim();
        if (head != preview.SourceCommit || !(await StatusAsync(preview.SourcePath, ct).ConfigureAwait(false)).SequenceEqual(preview.Files))
            throw new InvalidOperationException("The current changes differ from the preview. Preview them again.");
    }

    /// <summary>Every tracked change, staged or not, as one binary patch against HEAD.</summary>
    static async Task<byte[]> PatchAsync(string checkout, CancellationToken ct)
    {
        var (exit, output, error) = await TaskWorktrees.RunAsync(checkout, ct, null, "diff", "--binary", "--no-color", "--no-ext-diff", "HEAD").ConfigureAwait(false);
        return exit == 0 ? output : throw new InvalidOperationException(error.Trim());
    }

    /// <summary>
    /// Reads <c>git status --porcelain=v2</c>: ordinary and renamed entries with their two change codes,
    /// untracked files as <c>?</c>. A checkout with unresolved conflicts is refused.
    /// </summary>
    static async Task<IReadOnlyList<TaskWorktreeSnapshotFile>> StatusAsync(string checkout, CancellationToken ct)
    {
        var (exit, output, error) = await TaskWorktrees.RunAsync(checkout, ct, null, "status", "--porcelain=v2", "-z", "--untracked-files=all").ConfigureAwait(false);
        if (exit != 0) throw new InvalidOperationException(error.Trim());
        var fields = TaskWorktrees.Text(output).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        var files = new List<TaskWorktreeSnapshotFile>();
        for (var i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            switch (field[0])
            {
                case '1': files.Add(new(field.Split(' ', 9)[8], field[2], field[3], false)); break;
                case '2': files.Add(new(field.Split(' ', 10)[9], field[2], field[3], false)); i++; break;
                case '?': files.Add(new(field[2..], '?', '?', true)); break;
                case 'u': throw new InvalidOperationException("The source checkout has unresolved conflicts.");
            }
        }
        return files;
    }
}
