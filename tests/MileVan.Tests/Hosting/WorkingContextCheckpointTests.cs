/*
 * Checks the working-context checkpoint pieces. A file store saves a checkpoint only against the
 * generation it expects, and a delete moves the generation on. A validator rejects a checkpoint
 * whose authority or cited file has changed. A manager returns the stored compacted messages when
 * the checkpoint holds, and the full transcript when it is missing or rejected. All three tests
 * share one identity and a helper that builds an unexpired checkpoint with one compacted user
 * message.
 */
using MileVan.Hosting;
using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Context;

namespace MileVan.Tests.Hosting;

public sealed class WorkingContextCheckpointTests
{
    private static readonly WorkingContextIdentity Identity = new(Guid.NewGuid(), "task-1");

    /// <summary>
    /// Builds a checkpoint with authority ("digest", 1), valid from a minute ago to an hour ahead,
    /// covering one turn and citing the given packs.
    /// </summary>
    private static WorkingContextCheckpoint Checkpoint(long generation, params ContextPack[] packs) => new()
    {
        Identity = Identity,
        Generation = generation,
        Authority = new("digest", 1),
        RetentionPolicyVersion = 1,
        CreatedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1),
        ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1),
        Messages = [ChatMessage.Text(ChatRole.User, "compacted")],
        CoveredTurnIds = new HashSet<Guid> { Guid.NewGuid() },
        SourceProofComplete = true,
        SourcePacks = packs,
    };

    [Fact]
    public async Task A_checkpoint_is_saved_by_generation_read_back_and_a_delete_leaves_the_next_generation()
    {
        using var profile = new TempProfile();
        var store = new FileWorkingContextCheckpointStore(profile.Paths);

        // An empty store is at generation 0, so the first save expecting 0 succeeds and moves it
        // to 1.
        Assert.True(await store.TrySaveAsync(Checkpoint(1), expectedGeneration: 0));
        // The same save expecting 0 now conflicts with generation 1 and is refused.
        Assert.False(await store.TrySaveAsync(Checkpoint(1), expectedGeneration: 0));
        // A second store over the same folder shows the checkpoint was written out and not just
        // held in memory.
        var loaded = await new FileWorkingContextCheckpointStore(profile.Paths).LoadAsync(Identity);
        await store.DeleteAsync(Identity);
        var deleted = await store.LoadAsync(Identity);

        Assert.Equal((WorkingContextLoadStatus.Loaded, 1L, "compacted"), (loaded.Status, loaded.Generation, ((TextPart)loaded.Checkpoint!.Messages[0].Parts[0]).Text));
        Assert.Single(loaded.Checkpoint.CoveredTurnIds);
        // Deleting advances the generation to 2 rather than resetting it, so the next save must
        // expect 2; saving generation 3 against it then succeeds.
        Assert.Equal((WorkingContextLoadStatus.Missing, 2L), (deleted.Status, deleted.Generation));
        Assert.True(await store.TrySaveAsync(Checkpoint(3), expectedGeneration: 2));
    }

    [Fact]
    public async Task The_validator_rejects_a_changed_authority_and_a_pack_whose_file_changed()
    {
        using var profile = new TempProfile();
        Directory.CreateDirectory(profile.Paths.RootDirectory);
        var file = Path.Combine(profile.Paths.RootDirectory, "notes.md");
        File.WriteAllText(file, "before");
        // The source version is the digest of the file's bytes at this moment, and that is what
        // goes stale once the file is rewritten.
        var pack = new ContextPack
        {
            Purpose = "coding-turn",
            Sources = [new ContextSource { Id = "s1", Kind = "markdown", Title = "notes.md", Uri = file, SourceVersion = CodingContextPackEngine.Digest(File.ReadAllBytes(file)) }],
        };
        var validator = new CodingWorkingContextSourceValidator();

        var unchanged = await validator.ValidateAsync(Checkpoint(1, pack), new("digest", 1));
        // The digest text is the same but the version is 2, which counts as a different authority.
        var authority = await validator.ValidateAsync(Checkpoint(1, pack), new("digest", 2));
        // Rewriting the file changes its bytes, so the pack's recorded version no longer matches.
        File.WriteAllText(file, "after");
        var changed = await validator.ValidateAsync(Checkpoint(1, pack), new("digest", 1));

        Assert.True(unchanged.Accepted);
        Assert.Equal((false, "checkpoint-authority-changed"), (authority.Accepted, authority.Reason));
        Assert.Equal((false, "checkpoint-source-changed-or-unavailable"), (changed.Accepted, changed.Reason));
        // The rejected source is reported by its title.
        Assert.Equal(["notes.md"], changed.InvalidatedSources!);
    }

    [Fact]
    public async Task The_manager_restores_a_checkpoint_that_holds_and_falls_back_to_the_transcript_under_another_authority()
    {
        using var profile = new TempProfile();
        var store = new FileWorkingContextCheckpointStore(profile.Paths);
        var manager = new WorkingContextCheckpointManager(store, new CodingWorkingContextSourceValidator());
        List<ChatMessage> transcript = [ChatMessage.Text(ChatRole.User, "full")];
        // Nothing is stored yet, so the manager falls back to the transcript.
        var missing = await manager.RestoreAsync(new(Identity, new("digest", 1)), transcript);
        Assert.True(await store.TrySaveAsync(Checkpoint(1), expectedGeneration: 0));

        var restored = await manager.RestoreAsync(new(Identity, new("digest", 1)), transcript);
        // An authority with a different objective and digest rejects the stored checkpoint, and
        // the transcript is used instead.
        var rejected = await manager.RestoreAsync(new(Identity, new() { Objective = "other", Digest = "other" }), transcript);

        Assert.Equal((WorkingContextRestoreStatus.Missing, "full"), (missing.Status, ((TextPart)missing.Messages[0].Parts[0]).Text));
        Assert.Equal((WorkingContextRestoreStatus.Restored, "compacted"), (restored.Status, ((TextPart)restored.Messages[0].Parts[0]).Text));
        Assert.Equal((WorkingContextRestoreStatus.Rejected, "checkpoint-authority-changed", "full"),
            (rejected.Status, rejected.Reason, ((TextPart)rejected.Messages[0].Parts[0]).Text));
    }
}
