/*
 * Tests two separate pieces of goal handling. First, the acceptance service turns a judge model's
 * chat reply into a verdict, or reports that no verdict could be read. Second, the coding blocker
 * policy raises a blocker when a tool fails the same way twice in a row. The first test sends
 * canned replies through a stub router. The second builds receipts onto a snapshot and asks the
 * policy for a blocker at the current time.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Tests.Goals;

public sealed class ContinualObjectiveAcceptanceServiceTests
{
    /// <summary>
    /// Stub router that answers every chat call with the same text, reporting provider "local" and
    /// the given model, so only the reply text and reported route change between cases.
    /// </summary>
    private sealed class Answering(string text, string model = "judge") : ILlmRouter
    {
        public Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken ct = default) =>
            Task.FromResult(new ChatToolUseResponse { Text = text, Provider = "local", Model = model });
    }

    private static ContinualAcceptanceRequest Request => new(Guid.NewGuid(), "Make the tests pass", "All 12 tests pass.");

    [Fact]
    public async Task The_judges_json_answer_is_the_verdict_and_an_unreadable_or_wrong_route_answer_is_none()
    {
        // The JSON object comes after the prose "Sure.", so the service has to find the object
        // inside surrounding text rather than parse the whole reply as JSON.
        var done = await new ContinualObjectiveAcceptanceService(new Answering("Sure. {\"complete\": true, \"reason\": \"Tests pass.\"}")).EvaluateAsync(Request);
        Assert.Equal(ContinualAcceptanceOutcome.Complete, done.Outcome);
        var more = await new ContinualObjectiveAcceptanceService(new Answering("{\"complete\": false, \"reason\": \"Run the linter.\"}")).EvaluateAsync(Request);
        // A false verdict carries the judge's reason through as the thing still to do.
        Assert.Equal((ContinualAcceptanceOutcome.NeedsMore, "Run the linter."), (more.Outcome, more.Reason));
        // A reply with no JSON object gives EvaluationUnavailable, not a NeedsMore verdict.
        Assert.True((await new ContinualObjectiveAcceptanceService(new Answering("Looks good to me")).EvaluateAsync(Request)).EvaluationUnavailable);
        // The request pins model "pinned" with RequireExactRoute, while the stub reports model
        // "judge". That mismatch makes even a valid complete answer count as unavailable.
        var pinned = Request with { Provider = "local", Model = "pinned", RequireExactRoute = true };
        Assert.True((await new ContinualObjectiveAcceptanceService(new Answering("{\"complete\": true}")).EvaluateAsync(pinned)).EvaluationUnavailable);
    }

    [Fact]
    public void A_tool_failing_the_same_way_twice_in_a_row_is_a_repairable_blocker_unless_it_is_a_hold()
    {
        var goal = new ContinualObjectiveSnapshot
        {
            Id = Guid.NewGuid(), PartitionKey = "lanverel-code", ConversationId = "c1", IdempotencyKey = "k", ExecutorKey = "coding.goal.v1",
            ObjectiveText = "Ship it",
        };
        // Builds a completed local-write receipt for files.write. Each receipt gets its own
        // sequence and call id, and all carry the given result text.
        ContinualToolReceipt Failed(int sequence, string result) => new(goal.Id, 1, sequence, $"call-{sequence}", "files.write",
            ContinualToolReceiptState.Completed, ContinualSideEffectClass.LocalWrite, "{}", result, true, DateTimeOffset.UtcNow.AddMinutes(-1));

        // One failure alone yields no blocker.
        Assert.Null(CodingBlockerPolicy.FromReceipts(goal with { Receipts = [Failed(1, "NullReferenceException")] }, DateTimeOffset.UtcNow));
        var blocker = CodingBlockerPolicy.FromReceipts(goal with { Receipts = [Failed(1, "NullReferenceException"), Failed(2, "NullReferenceException")] },
            DateTimeOffset.UtcNow)!;
        Assert.Equal((CodingBlockerKind.HarnessDefect, "files.write", true), (blocker.Kind, blocker.Component, blocker.Repairable));
        Assert.Equal(["call-1", "call-2"], blocker.ToolCallIds);
        // The same two-in-a-row pattern with "Permission denied" still yields a blocker, but one
        // marked not repairable.
        Assert.False(CodingBlockerPolicy.FromReceipts(goal with { Receipts = [Failed(1, "Permission denied"), Failed(2, "Permission denied")] },
            DateTimeOffset.UtcNow)!.Repairable);
    }
}
