/*
 * Checks that a checkout preparation plans once, runs the planned commands through a supplied
 * runner, and saves the setup as a revision in a file store under a temp root. The next call
 * replays that revision instead of planning again. It also checks the version guard and that a
 * failing build adds no revision. The planner and runner are counting lambdas, so the test can
 * tell planning from replay.
 */
using MileVan.Hosting;
using MileVan.Hosting.Projects;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Tests.Coding;

public sealed class CheckoutPreparationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp directory, deleted with its contents in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("prep-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Builds a saved command whose id is also its name and project stem, so "build" gives
    /// build.csproj, with the purpose name as its only argument.
    /// </summary>
    private static TaskProjectCommandRevision Saved(string id, ProjectCommandPurpose purpose, ProjectCommandExpectedEvidence evidence)
    {
        var candidate = new ProjectCommandCandidate(id, purpose, id, id + ".csproj", "test", ".", "dotnet", [purpose.ToString()], evidence, "f");
        return new TaskProjectCommandRevision(candidate, id, 1, TaskProjectCommandDefinition.From(candidate), false);
    }

    /// <summary>
    /// Fakes a finished shell with the given exit code. Only test-purpose commands carry passed
    /// test evidence.
    /// </summary>
    private static (BackgroundShellInfo, CodingTestEvidence?) Finished(int exit, TaskProjectCommandRevision command) =>
        (new BackgroundShellInfo { Id = "sh", Owner = "t", Command = "dotnet", WorkingDirectory = ".", Status = BackgroundShellStatus.Exited, ExitCode = exit },
         command.Candidate.Purpose == ProjectCommandPurpose.Test ? new CodingTestEvidence { RunId = Guid.NewGuid(), Status = CodingTestRunStatus.Passed } : null);

    [Fact]
    public async Task A_planned_preparation_runs_the_plan_records_the_setup_and_is_replayed_next_time()
    {
        var preparation = new CheckoutPreparation(new FileAppProcedureStore(new MileVanDataPaths(_root)),
            CheckoutPreparation.ComputeKey("{}", []));
        var binding = new TaskCommandBinding("t", Guid.NewGuid(), _root, DateTime.UtcNow, _root, null, null, "id");
        TaskProjectCommandRevision[] commands = [Saved("build", ProjectCommandPurpose.Build, ProjectCommandExpectedEvidence.ProcessExit),
            Saved("test", ProjectCommandPurpose.Test, ProjectCommandExpectedEvidence.Trx)];
        var planned = 0;
        var ran = new List<string>();
        // version is the store version the caller believes current. exit applies only to the build
        // command, so test always exits 0. replay is passed straight to RunAsync.
        Task<CheckoutPreparationResult> Run(long version, int exit, bool replay) => preparation.RunAsync(binding, version, "here", commands,
            (choices, _) => { planned++; return Task.FromResult(new CheckoutPreparationPlan(["build", "test"], null, null)); },
            (command, _, _) => { ran.Add(command.Candidate.Id); return Task.FromResult(Finished(command.Candidate.Purpose == ProjectCommandPurpose.Build ? exit : 0, command)); },
            _ => Task.CompletedTask, null, CancellationToken.None, replay);

        // The first call from version 0, with nothing saved, plans, runs build then test, and
        // saves one compatible revision that becomes active.
        var first = await Run(0, 0, true);
        var state = await preparation.ReadAsync("here", CancellationToken.None);
        Assert.False(first.Replayed);
        Assert.NotNull(first.Evidence);
        Assert.Equal(["build", "test"], ran);
        Assert.Equal(first.RevisionId, state.ActiveRevisionId);
        Assert.True(state.Revisions.Single().Compatible);

        // Passing the current version with replay allowed reuses the saved revision, so planned
        // stays at 1.
        var second = await Run(state.Version, 0, true);
        Assert.True(second.Replayed);
        Assert.Equal(1, planned);

        // A stale version is refused, and a failing command records no setup.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(state.Version, 0, false));
        // The state is read again so the next call fails only because build exits 1, not on a
        // stale version.
        state = await preparation.ReadAsync("here", CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(state.Version, 1, false));
        var after = await preparation.ReadAsync("here", CancellationToken.None);
        // There is still one revision, and the failed run leaves nothing flagged for inspection.
        Assert.Single(after.Revisions);
        Assert.False(after.NeedsInspection);
    }
}
