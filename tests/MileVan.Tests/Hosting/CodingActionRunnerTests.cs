/*
 * Checks that a project action whose saved file is edited on disk runs only after approval. The
 * approval uses the SHA-256 carried on the waiting run. After approval, a run missing an argument
 * asks for it, and a run with the argument succeeds.
 */
using MileVan.Hosting.Actions;
using SydeTor.Coding.Actions;

namespace MileVan.Tests.Hosting;

public sealed class CodingActionRunnerTests
{
    [Fact]
    public async Task A_project_action_edited_outside_the_app_runs_only_after_approval()
    {
        // The action runs through /bin/sh, so the test does nothing on Windows.
        if (OperatingSystem.IsWindows())
            return;
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        var store = new FileCodingActionStore(profile.Paths);
        var saved = await store.SaveAsync(new CodingActionDefinition
        {
            Id = "greet", Name = "Greet", Scope = CodingActionScope.Project, Kind = CodingActionKind.CommandSequence,
            Steps = [new CodingActionStep("/bin/sh", ["-c", "echo hi {who}"])],
        }, repo);
        // Editing the saved file changes its content, so its recorded approval no longer matches.
        File.WriteAllText(saved.Definition.SourcePath!, File.ReadAllText(saved.Definition.SourcePath!).Replace("hi", "hello"));
        var runner = new CodingActionRunner(store, new CodingActionScriptHost(), () => null, () => null, () => null, () => null);
        var request = new CodingActionRunRequest { ActionId = "greet", RepositoryRoot = repo, Arguments = new Dictionary<string, string> { ["who"] = "there" } };

        Assert.Equal(CodingActionRunStatus.NeedsApproval, (await runner.RunAsync(request)).Status);

        // The waiting run carries what the run card approves with.
        var waiting = Assert.Single(runner.RecentRuns);
        await store.ApproveProjectActionAsync(waiting.RepositoryRoot!, waiting.ActionId, waiting.ApprovalSha256!);
        // Without arguments, {who} cannot be filled, so this run waits for input and lists the
        // missing parameter.
        var unfilled = await runner.RunAsync(request with { Arguments = null });
        var result = await runner.RunAsync(request);

        Assert.Equal("who", Assert.Single(runner.RecentRuns.Single(r => r.RunId == unfilled.RunId).MissingParameters!).Name);
        Assert.Equal((CodingActionRunStatus.Succeeded, "hello there"), (result.Status, result.Output!.Trim()));
        // RecentRuns lists the newest run first.
        Assert.Equal([CodingActionRunStatus.Succeeded, CodingActionRunStatus.NeedsInput, CodingActionRunStatus.NeedsApproval],
            runner.RecentRuns.Select(r => r.Status));
    }
}
