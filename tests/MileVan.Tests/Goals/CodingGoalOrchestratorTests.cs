/*
 * Tests the coding goal orchestrator with scripted turns and a stub judge. A goal is started for a
 * conversation and then run. Each attempt is a turn whose final text goes to the judge, and a
 * NeedsMore verdict starts another attempt carrying the judge's reason until the judge returns
 * Complete. Tool calls made during the turns are kept as receipts. A paused goal runs no turn, and
 * a paused goal can then be discontinued.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using MileVan.Hosting.Goals;
using MileVan.Tests.Hosting;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Goals;

public sealed class CodingGoalOrchestratorTests
{
    /// <summary>
    /// Each run records its request and yields a start, one successful write tool call and the next
    /// scripted answer; the answer follows the run count, so a run past the script's length throws.
    /// </summary>
    private sealed class ScriptedTurns(params string[] answers) : ICodingTurnOrchestrator
    {
        private int _turn;
        public List<CodingTurnRequest> Requests { get; } = [];
        public IReadOnlyList<CodingLane> Lanes => [];
        public CodingLane ResolveLane(string name) => throw new NotSupportedException();

        public async IAsyncEnumerable<TurnEvent> RunAsync(CodingTurnRequest request, [EnumeratorCancellation] CancellationToken ct = default)
        {
            Requests.Add(request);
            var id = $"t{++_turn}";
            // Yields once so the events arrive asynchronously.
            await Task.Yield();
            yield return new TurnStarted(id, "local", "stub-model");
            yield return new ToolCallStarted(id, $"call-{_turn}", "files.write", new JsonObject { ["path"] = "a.txt" });
            yield return new ToolCallCompleted(id, $"call-{_turn}", "files.write", "written", false, TimeSpan.Zero);
            yield return new TextChunk(id, answers[_turn - 1]);
            yield return new TurnCompleted(id);
        }
    }

    /// <summary>
    /// Accepts only output that contains tests pass; anything else gets NeedsMore with the reason
    /// Run the tests.
    /// </summary>
    private sealed class Judge : IContinualObjectiveAcceptanceService
    {
        public Task<ContinualAcceptanceVerdict> EvaluateAsync(ContinualAcceptanceRequest request, CancellationToken ct = default) =>
            Task.FromResult(request.FinalOutput.Contains("tests pass")
                ? new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.Complete, "Verified.")
                : new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.NeedsMore, "Run the tests."));
    }

    [Fact]
    public async Task A_goal_continues_with_the_judges_reason_until_it_is_verified_and_keeps_its_receipts()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var turns = new ScriptedTurns("Changed a.txt.", "Changed a.txt; tests pass.");
        var goals = new CodingGoalOrchestrator(turns, store, new Judge(), new CodingGoalRuntimeState());
        var request = new CodingTurnRequest { ConversationId = "c1", UserMessage = "Fix a.txt", ModelOverride = "stub-model" };

        var goal = await goals.StartAsync(request);
        // The model override on the request becomes the goal's model.
        Assert.Equal("stub-model", goal.Model);
        // A second start for the same conversation throws while its goal exists.
        await Assert.ThrowsAsync<InvalidOperationException>(() => goals.StartAsync(request));
        var changes = new List<ContinualObjectiveSnapshot>();
        // Attempt one lacks tests pass and gets NeedsMore; attempt two contains it and completes,
        // giving two attempts and two completed receipts, one per write call.
        await foreach (var turnEvent in goals.RunAsync(request, goal.Id))
            if (turnEvent is CodingGoalChanged changed) changes.Add(changed.Goal);

        var done = (await goals.GetAsync("c1"))!;
        Assert.Equal(ContinualObjectiveStatus.Completed, done.Status);
        Assert.Equal(2, done.AttemptCount);
        Assert.Equal(2, done.Receipts.Count(receipt => receipt.State == ContinualToolReceiptState.Completed));
        // A Continuing snapshot is published between the two attempts.
        Assert.Contains(changes, snapshot => snapshot.Status == ContinualObjectiveStatus.Continuing);
        // The second attempt restates the objective with the judge's reason.
        Assert.Contains("Run the tests.", turns.Requests[1].UserMessage);
        // Pausing a goal that has already completed leaves it Completed.
        Assert.Equal(ContinualObjectiveStatus.Completed, (await goals.ControlAsync("c1", CodingGoalControl.Pause))!.Status);
    }

    [Fact]
    public async Task A_paused_goal_does_not_run_and_clearing_ends_it()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var turns = new ScriptedTurns("tests pass");
        var goals = new CodingGoalOrchestrator(turns, store, new Judge(), new CodingGoalRuntimeState());
        var request = new CodingTurnRequest { ConversationId = "c2", UserMessage = "Fix b.txt" };
        var goal = await goals.StartAsync(request);

        Assert.Equal(ContinualObjectiveStatus.Paused, (await goals.ControlAsync("c2", CodingGoalControl.Pause))!.Status);
        // Because the goal was paused first, the run yields nothing and no turn is requested.
        await foreach (var _ in goals.RunAsync(request, goal.Id)) { }
        Assert.Empty(turns.Requests);
        // Discontinue ends the paused goal.
        Assert.Equal(ContinualObjectiveStatus.Discontinued, (await goals.ControlAsync("c2", CodingGoalControl.Discontinue))!.Status);
    }
}
