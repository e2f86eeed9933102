/*
 * Checks coding hooks from two sources: hooks set in user options, and a repository's
 * .milevan/hooks.json. Repository hooks run only while that exact file content is approved. Create
 * builds the hooks over a temporary repo and returns the approval store so each case can approve
 * files itself.
 */
using Microsoft.Extensions.Options;
using MileVan.Hosting.Extensions;
using SydeTor.Coding;
using SydeTor.Coding.Extensions;

namespace MileVan.Tests.Hosting;

public sealed class CodingHooksTests
{
    private static (CodingHooks Hooks, FileCodingHookApprovalStore Approvals, string Repo) Create(TempProfile profile, CodingHooksOptions user)
    {
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        var options = Options.Create(new CodingOptions { RepositoryRoot = repo, Hooks = user });
        var approvals = new FileCodingHookApprovalStore(profile.Paths);
        // The hooks read from a CodingHookSource built on the same options and approvals, so an
        // approval saved through the returned store reaches them.
        return (new CodingHooks(new CodingHookSource(options, approvals), options), approvals, repo);
    }

    [Fact]
    public async Task A_configured_prompt_hook_adds_its_output_as_context_and_exit_2_blocks()
    {
        using var profile = new TempProfile();
        var user = new CodingHooksOptions
        {
            Entries =
            [
                new() { Event = CodingHookEvent.UserPromptSubmit, Command = "echo branch is main" },
                new() { Event = CodingHookEvent.UserPromptSubmit, Command = "grep -q secret && { echo no secrets >&2; exit 2; } || true" },
            ],
        };
        var (hooks, _, repo) = Create(profile, user);

        // Both hooks run. The first one's output becomes context, and the second exits through "||
        // true", so nothing blocks.
        var allowed = await hooks.UserPromptSubmitAsync("c1", "fix the build", repo, default);
        Assert.False(allowed.Blocked);
        Assert.Contains("branch is main", CodingHooks.WithContext("fix the build", allowed));

        var blocked = await hooks.UserPromptSubmitAsync("c1", "print the secret", repo, default);
        Assert.Equal((true, "no secrets"), (blocked.Blocked, blocked.Reason));
    }

    [Fact]
    public async Task Repository_hooks_run_only_while_their_exact_file_is_approved()
    {
        using var profile = new TempProfile();
        // The user Stop hook always exits with 1, which later shows up as a warning.
        var (hooks, approvals, repo) = Create(profile, new CodingHooksOptions { StopHook = "exit 1" });
        Directory.CreateDirectory(Path.Combine(repo, ".milevan"));
        var file = Path.Combine(repo, ".milevan", "hooks.json");
        File.WriteAllText(file, """{ "hooks": { "SessionStart": [ { "matcher": "startup", "command": "echo from repo" } ] } }""");
        var source = new CodingHookSource(Options.Create(new CodingOptions()), approvals);

        var inspection = await source.InspectRepositoryAsync(repo);
        Assert.True(inspection.NeedsApproval);
        // The file is not yet approved, so its SessionStart hook gives no context.
        Assert.Null(CodingHooks.SessionContext(await hooks.SessionStartAsync("c1", "startup", repo, default)));

        // The path with a trailing slash still matches the repo.
        await approvals.ApproveAsync(repo + "/", inspection.Sha256!);
        Assert.Equal("from repo", CodingHooks.SessionContext(await hooks.SessionStartAsync("c1", "startup", repo, default)));
        // The hook's matcher is "startup", so a "resume" start gives no context.
        Assert.Null(CodingHooks.SessionContext(await hooks.SessionStartAsync("c1", "resume", repo, default)));

        // One extra space changes the hash, so approval is needed again.
        File.AppendAllText(file, " ");
        Assert.True((await source.InspectRepositoryAsync(repo)).NeedsApproval);
        // The repo file has no Stop hook, so the single warning comes from the user hook's exit 1.
        Assert.Single((await hooks.StopAsync("c1", repo, true, false, null, default)).Warnings);

        File.WriteAllText(file, """{ "hooks": { "Never": [] } }""");
        // The unknown event name "Never" is reported as a problem.
        Assert.NotNull((await source.InspectRepositoryAsync(repo)).Problem);
    }
}
