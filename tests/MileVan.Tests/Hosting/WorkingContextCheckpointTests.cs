using MileVan.Hosting;
using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Context;

namespace MileVan.Tests.Hosting;

public sealed class WorkingContextCheckpointTests
{
    private static readonly WorkingContextIdentity Identity = new(Guid.NewGuid(), "task-1");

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

        Assert.True(await store.TrySaveAsync(Checkpoint(1), expectedGeneration: 0));
        Assert.False(await store.TrySaveAsync(Checkpoint(1), expectedGeneration: 0));
        var loaded = await new FileWorkingContextCheckpointStore(profile.Paths).LoadAsync(Identity);
        await store.DeleteAsync(Identity);
        var deleted = await store.LoadAsync(Identity);

        Assert.Equal((WorkingContextLoadStatus.Loaded, 1L, "compacted"), (loaded.Status, loaded.Generation, ((TextPart)loaded.Checkpoint!.Messages[0].Parts[0]).Text));
        Assert.Single(loaded.Checkpoint.CoveredTurnIds);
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
        var pack = new ContextPack
        {
            Purpose = "coding-turn",
            Sources = [new ContextSource { Id = "s1", Kind = "markdown", Title = "notes.md", Uri = file, SourceVersion = CodingContextPackEngine.Digest(File.ReadAllBytes(file)) }],
        };
        var validator = new CodingWorkingContextSourceValidator();

        var unchanged = await validator.ValidateAsync(Checkpoint(1, pack), new("digest", 1));
        var authority = await validator.ValidateAsync(Checkpoint(1, pack), new("digest", 2));
        File.WriteAllText(file, "after");
        var changed = await validator.ValidateAsync(Checkpoint(1, pack), new("digest", 1));

        Assert.True(unchanged.Accepted);
        Assert.Equal((false, "checkpoint-authority-changed"), (authority.Accepted, authority.Reason));
        Assert.Equal((false, "checkpoint-source-changed-or-unavailable"), (changed.Accepted, changed.Reason));
        Assert.Equal(["notes.md"], changed.InvalidatedSources!);
    }
}
