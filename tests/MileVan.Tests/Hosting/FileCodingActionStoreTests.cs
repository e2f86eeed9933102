using System.Text.Json;
using MileVan.Hosting.Actions;
using SydeTor.Coding.Actions;

namespace MileVan.Tests.Hosting;

public sealed class FileCodingActionStoreTests
{
    [Fact]
    public async Task Saved_actions_resolve_with_the_default_and_project_edits_need_approval()
    {
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        var store = new FileCodingActionStore(profile.Paths);
        var lint = new CodingActionDefinition
        {
            Id = "Lint", Name = "Lint", Scope = CodingActionScope.Project, Kind = CodingActionKind.CommandSequence,
            Steps = [new CodingActionStep("dotnet", ["format"])],
        };

        var saved = await store.SaveAsync(lint, repo);
        // Ids are stored lower-cased, the first save is revision 1, and a project action saved
        // through the store counts as approved.
        Assert.Equal("lint", saved.Id);
        Assert.Equal(1, saved.Definition.Revision);
        Assert.False(saved.NeedsRepoApproval);

        var all = await store.ListAsync(repo);
        // Saved actions come before the built-in "build-run-test".
        Assert.Equal(["lint", "build-run-test"], all.Select(a => a.Id));

        // An edit made to the file outside the store is no longer the approved content.
        var file = saved.Definition.SourcePath!;
        File.WriteAllText(file, File.ReadAllText(file).Replace("format", "build"));
        Assert.True((await store.GetAsync("lint", null, repo))!.NeedsRepoApproval);

        // A save whose expected revision does not match throws, and an id with spaces is rejected
        // as an argument error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(lint, repo, expectedRevision: 5));
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(lint with { Id = "no spaces" }, repo));
    }

    [Fact]
    public async Task Hiding_the_default_records_an_override_and_rollback_saves_a_new_revision()
    {
        using var profile = new TempProfile();
        var store = new FileCodingActionStore(profile.Paths);

        // Deleting a built-in global action records a hidden override; Get still returns it,
        // marked Hidden.
        Assert.True(await store.DeleteAsync("build-run-test", CodingActionScope.Global, null));
        Assert.True((await store.GetAsync("build-run-test", CodingActionScope.Global, null))!.Hidden);

        var note = new CodingActionDefinition { Id = "note", Name = "One", Kind = CodingActionKind.SubAgent, Script = "say one" };
        await store.SaveAsync(note, null);
        await store.SaveAsync(note with { Name = "Two", Script = "say two" }, null);
        // Rolling back to revision 1 copies its content into a new revision 3 and keeps 1 and 2 in
        // the history.
        var rolled = await store.RollbackAsync("note", CodingActionScope.Global, null, 1);

        Assert.Equal(3, rolled.Definition.Revision);
        Assert.Equal("say one", rolled.Definition.Script);
        Assert.Equal([1L, 2L, 3L], await store.ListRevisionsAsync("note", CodingActionScope.Global, null));
    }

    [Fact]
    public async Task An_approval_while_the_approvals_file_does_not_parse_fails_and_leaves_the_file_as_it_was()
    {
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        var store = new FileCodingActionStore(profile.Paths);
        // The first approval creates the approvals file; the extra "}" below makes it unparseable.
        await store.ApproveProjectActionAsync(repo, "lint", "aa");
        var broken = File.ReadAllText(store.ApprovalsFilePath) + "}";
        File.WriteAllText(store.ApprovalsFilePath, broken);

        // The failed approval must leave the broken file exactly as it was, so earlier approvals
        // stay recoverable.
        await Assert.ThrowsAnyAsync<JsonException>(() => store.ApproveProjectActionAsync(repo, "format", "bb"));
        Assert.Equal(broken, File.ReadAllText(store.ApprovalsFilePath));
    }
}
