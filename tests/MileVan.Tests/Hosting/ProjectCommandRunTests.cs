/*
 * Runs a discovered project test command from start to finish. A pytest.ini in a temporary
 * checkout makes discovery yield one candidate, and the task store saves an edited definition for
 * that candidate. The background shell manager then runs the saved command and passes the parsed
 * report to the evidence callback. The last assertion shows that a definition that was only
 * loaded, not saved through the store, is refused.
 */
using Microsoft.Extensions.Options;
using MileVan.Hosting;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Tests.Hosting;

public sealed class ProjectCommandRunTests
{
    [Fact]
    public async Task A_saved_test_command_runs_and_its_report_becomes_test_evidence()
    {
        using var profile = new TempProfile();
        var checkout = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "checkout")).FullName;
        Directory.CreateDirectory(profile.Paths.SessionsDirectory);
        File.WriteAllText(Path.Combine(checkout, "pytest.ini"), "[pytest]");
        var binding = new TaskCommandBinding("task-1", Guid.NewGuid(), checkout, DateTime.UtcNow, checkout, null, null, "identity");
        var candidate = (await new ProjectCommandDiscovery().DiscoverAsync(checkout)).Candidates.Single();
        var store = new TaskProjectCommandStore(profile.Paths, binding);
        var discovered = store.Load(candidate);
        // The script writes a JUnit summary of 3 tests, 1 failure and 1 skipped to a positional
        // argument. "sh" fills $0, so the substituted {reportPath} lands in $1.
        var saved = store.Save(discovered, candidate, discovered.Definition with
        {
            Executable = "/bin/sh",
            Arguments = ["-c", "printf '<testsuite tests=\"3\" failures=\"1\" skipped=\"1\"/>' > \"$1\"; echo ran", "sh", "{reportPath}"],
        });
        using var manager = new BackgroundShellManager(Options.Create(new BackgroundShellOptions()));
        var published = new TaskCompletionSource<CodingTestEvidence>();

        var run = await manager.StartProjectAsync(binding, store.RequireCurrent(saved, candidate), _ => Task.CompletedTask,
            resume => resume(), e => published.TrySetResult(e), null, Path.Combine(profile.Paths.RootDirectory, "scratch"), default);

        // The callback completes this source, so the test waits for the evidence, for at most 20
        // seconds, instead of polling the manager.
        var evidence = await published.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(BackgroundShellKind.ProjectBuildTestCommand, run.Kind);
        Assert.Equal(CodingTestRunStatus.TestFailures, evidence.Status);
        Assert.Equal(new CodingTestCounts(3, 2, 1, 1, 0, 1), evidence.Counts);
        // 3 tests minus 1 failure minus 1 skipped leaves the 1 passed that the summary starts
        // with.
        Assert.StartsWith("TestFailures: 1 passed", manager.ListForTask("task-1").Single().ProjectCommandResult);
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.StartProjectAsync(binding, discovered,
            _ => Task.CompletedTask, resume => resume(), _ => { }, null, profile.Paths.RootDirectory, default));
    }
}
