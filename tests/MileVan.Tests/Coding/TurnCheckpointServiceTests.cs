/*
 * Tests per-turn checkpoints in a git repository. BeginAsync before a turn and CompleteAsync after
 * it record which files the turn created, modified or deleted, and undo reverts them under a
 * chosen conflict mode. Undo can be previewed and, once fully applied, leaves nothing more to
 * undo. It is unavailable outside a repository, after the conversation is deleted, and for turns
 * pushed past the configured turn limit.
 */
using Microsoft.Extensions.Options;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Checkpoints;

namespace MileVan.Tests.Coding;

public sealed class TurnCheckpointServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("checkpoints-").FullName;
    /// <summary>
    /// Uses default options; the retention test builds its own service with a one-turn limit.
    /// </summary>
    private readonly TurnCheckpointService _service = new(Options.Create(new CodingOptions()));

    public void Dispose() => Directory.Delete(_root, true);

    private string FilePath(string name) => Path.Combine(_root, name);

    /// <summary>A repository with a.txt and b.txt committed; then a turn edits a, deletes b and creates c.</summary>
    private async Task<TurnCheckpointRecord> TurnAsync()
    {
        await AgentWorktrees.GitAsync(_root, CancellationToken.None, "init", "-q", "-b", "main");
        // The CRLF ending lets the undo test check that a.txt comes back byte for byte.
        File.WriteAllText(FilePath("a.txt"), "alpha\r\n");
        File.WriteAllText(FilePath("b.txt"), "beta\n");
        await AgentWorktrees.GitAsync(_root, CancellationToken.None, "add", "-A");
        // User name and email are passed with -c so the commit works without any git
        // configuration.
        await AgentWorktrees.GitAsync(_root, CancellationToken.None, "-c", "user.name=T", "-c", "user.email=t@example.com", "commit", "-q", "-m", "base");

        // The checkpoint begins before the files change and completes after, so the changes
        // between the two calls are what undo reverts.
        var start = await _service.BeginAsync(_root, "conv1", CancellationToken.None);
        File.WriteAllText(FilePath("a.txt"), "changed by the turn\n");
        File.Delete(FilePath("b.txt"));
        File.WriteAllText(FilePath("c.txt"), "created\n");
        return await _service.CompleteAsync(start.Checkpoint!, CancellationToken.None);
    }

    [Fact]
    public async Task Undo_restores_the_files_a_turn_changed()
    {
        var record = await TurnAsync();
        Assert.Null(record.UnavailableReason);
        Assert.Equal(
            [new("a.txt", TurnFileChangeKind.Modified), new("b.txt", TurnFileChangeKind.Deleted), new TurnFileChange("c.txt", TurnFileChangeKind.Created)],
            record.Changes.OrderBy(c => c.Path));

        var preview = await _service.PreviewUndoAsync(record.RepositoryRoot, "conv1", record.CheckpointId);
        Assert.Equal(TurnUndoStatus.Ready, preview.Status);

        // Fail mode succeeds because nothing changed since the turn; c.txt, which the turn
        // created, is deleted and listed in Deleted.
        var result = await _service.UndoAsync(record.RepositoryRoot, "conv1", record.CheckpointId, TurnUndoConflictMode.Fail);
        Assert.Equal(TurnUndoStatus.Undone, result.Status);
        Assert.Equal("alpha\r\n", File.ReadAllText(FilePath("a.txt")));
        Assert.Equal("beta\n", File.ReadAllText(FilePath("b.txt")));
        Assert.False(File.Exists(FilePath("c.txt")));
        Assert.Equal(["c.txt"], result.Deleted);
        // Previewing again finds nothing to undo once the checkpoint has been applied.
        Assert.Equal(TurnUndoStatus.NothingToUndo,
            (await _service.PreviewUndoAsync(_root, "conv1", record.CheckpointId)).Status);
    }

    [Fact]
    public async Task Files_changed_since_the_turn_are_refused_kept_or_overwritten_with_a_backup()
    {
        var record = await TurnAsync();
        // A user edit after the turn turns a.txt into a conflict.
        File.WriteAllText(FilePath("a.txt"), "edited by the user\n");

        // Fail mode reports the conflict and changes nothing, so c.txt is still present.
        var refused = await _service.UndoAsync(_root, "conv1", record.CheckpointId, TurnUndoConflictMode.Fail);
        Assert.Equal(TurnUndoStatus.Conflicted, refused.Status);
        Assert.Equal(["a.txt"], refused.Conflicts);
        Assert.True(File.Exists(FilePath("c.txt")));

        // Skip keeps the edited a.txt but undoes the rest, hence Partial and c.txt gone; the
        // checkpoint stays usable for another undo.
        var skipped = await _service.UndoAsync(_root, "conv1", record.CheckpointId, TurnUndoConflictMode.Skip);
        Assert.Equal(TurnUndoStatus.Partial, skipped.Status);
        Assert.Equal(["a.txt"], skipped.Kept);
        Assert.Equal("edited by the user\n", File.ReadAllText(FilePath("a.txt")));
        Assert.False(File.Exists(FilePath("c.txt")));

        // Overwrite restores a.txt after saving the user's version under a git ref, which git show
        // can still read.
        var overwritten = await _service.UndoAsync(_root, "conv1", record.CheckpointId, TurnUndoConflictMode.Overwrite);
        Assert.Equal(TurnUndoStatus.Undone, overwritten.Status);
        Assert.Equal(["a.txt"], overwritten.Restored);
        Assert.Equal("alpha\r\n", File.ReadAllText(FilePath("a.txt")));
        Assert.Equal("edited by the user\n",
            await AgentWorktrees.GitAsync(_root, CancellationToken.None, "show", overwritten.BackupRef + ":a.txt"));
    }

    [Fact]
    public async Task Deleted_conversation_and_non_repository_have_no_undo()
    {
        // A plain folder is reported as not a repository and yields no checkpoint.
        var outside = await _service.BeginAsync(Directory.CreateDirectory(FilePath("plain")).FullName, "conv1", CancellationToken.None);
        Assert.True(outside.NotARepository);
        Assert.Null(outside.Checkpoint);

        var record = await TurnAsync();
        // Deleting the conversation makes its checkpoints unavailable.
        await _service.DeleteConversationAsync(_root, "conv1");
        Assert.Equal(TurnUndoStatus.Unavailable,
            (await _service.PreviewUndoAsync(_root, "conv1", record.CheckpointId)).Status);
    }

    [Fact]
    public async Task Only_the_newest_turns_of_a_conversation_keep_their_checkpoint()
    {
        var first = await TurnAsync();
        // This second service, limited to one turn, works on the same repository and conversation,
        // so its new turn makes the first turn's checkpoint unavailable while the second stays
        // ready.
        var service = new TurnCheckpointService(Options.Create(new CodingOptions { Checkpoints = { MaxTurns = 1 } }));
        var start = await service.BeginAsync(_root, "conv1", CancellationToken.None);
        File.WriteAllText(FilePath("c.txt"), "second turn\n");
        var second = await service.CompleteAsync(start.Checkpoint!, CancellationToken.None);

        Assert.Equal(TurnUndoStatus.Unavailable, (await service.PreviewUndoAsync(_root, "conv1", first.CheckpointId)).Status);
        Assert.Equal(TurnUndoStatus.Ready, (await service.PreviewUndoAsync(_root, "conv1", second.CheckpointId)).Status);
    }
}
