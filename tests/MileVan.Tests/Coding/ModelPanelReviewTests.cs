/*
 * Tests the model panel review service with fake completions in place of real models. It covers a
 * blind ranking round, framing of a review request, refusal of a one-lane panel, and a structured
 * change review checked against its revision. Lanes come from options through
 * OptionsCodingLaneSource. Panel gives each lane a Priority equal to its position. The ranking
 * fake reads the prompt to find which letter holds beta's answer, so the winner does not depend on
 * how the answers are shuffled or labelled.
 */
using Microsoft.Extensions.Options;
using MileVan.Hosting;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Coding;

public sealed class ModelPanelReviewTests
{
    /// <summary>Each lane answers with its name; asked to rank, every lane puts the "beta" answer first.</summary>
    private sealed class Models : IModelPanelCompletion
    {
        public Task<string> CompleteAsync(CodingLane lane, string prompt, int maxTokens, CancellationToken ct)
        {
            // A prompt without "authors hidden" is an answer request. Otherwise it is a ranking
            // prompt, and beta's answer counts as "B" only if it appears after the "--- B ---"
            // marker. If beta's answer is missing, IndexOf returns -1 and "A" is chosen.
            if (!prompt.Contains("authors hidden")) return Task.FromResult("answer from " + lane.Name);
            var beta = prompt.IndexOf("answer from beta", StringComparison.Ordinal) > prompt.IndexOf("--- B ---", StringComparison.Ordinal) ? "B" : "A";
            return Task.FromResult(beta == "B" ? "B > A\nB is clearer." : "A > B\nA is clearer.");
        }
    }

    private static ModelPanelReviewService Panel(params string[] lanes) => new(
        new OptionsCodingLaneSource(Options.Create(new CodingLaneOptions { Lanes = [.. lanes.Select((l, i) => new CodingLane(l, "OpenAI", "m") { Priority = i })] })),
        new Models(), Options.Create(new ModelPanelReviewOptions()));

    [Fact]
    public async Task The_blind_rankings_pick_the_winner()
    {
        // Both lanes rank beta's answer first, so beta wins with no second value in the pick, and
        // the summary still quotes alpha's answer.
        var result = await Panel("alpha", "beta").ReviewAsync(new ModelPanelReviewRequest("Which is best?", null, null, "c1", null, null));

        Assert.True(result.Success);
        Assert.Equal(new ModelPanelPick("beta", null), result.Winner);
        Assert.Contains("answer from alpha", result.Summary);
    }

    [Fact]
    public void A_review_request_is_framed_once_with_the_files_attached_to_it()
    {
        var request = new CodingTurnRequest { ConversationId = "c1", UserMessage = "Review @a.cs\n\n<file a.cs>x</file>", AuthenticatedOriginalUserMessage = "Review @a.cs" };
        var policy = CodingPermissionPolicy.From(CodingPermissionMode.Auto, null);

        // Applying the policy twice must give the same text as framing the full UserMessage once.
        // That text includes the attached file block, not just the authenticated original message.
        var framed = MileVanTurnPolicy.Apply(MileVanTurnPolicy.Apply(request, policy, "milevan-cli"), policy, "milevan-cli");

        Assert.Equal(ModelPanelReviewPrompts.FrameRequest(request.UserMessage), framed.UserMessage);
    }

    [Fact]
    public async Task A_panel_of_one_is_refused()
    {
        // A panel with only one lane throws InvalidOperationException instead of reviewing.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Panel("alpha").ReviewAsync(new ModelPanelReviewRequest("Which is best?", null, null, "c1", null, null)));
    }

    /// <summary>alpha reports one finding in the reviewed file; beta answers outside the format.</summary>
    private sealed class Reviewers : IModelPanelCompletion
    {
        public Task<string> CompleteAsync(CodingLane lane, string prompt, int maxTokens, CancellationToken ct)
            => Task.FromResult(lane.Name == "alpha"
                ? """{"outcome":"findings_present","findings":[{"severity":"high","file":"b/a.txt","side":"after","startLine":2,"endLine":2,"explanation":"Off by one.","evidence":"+line 2","confidence":0.9,"suggestedTest":"Count the lines."}],"status":"One defect."}"""
                : "Looks fine to me.");
    }

    [Fact]
    public async Task A_change_review_keeps_a_valid_finding_counts_an_answer_outside_the_format_as_invalid_and_refuses_a_stale_revision()
    {
        var panel = new ModelPanelReviewService(
            new OptionsCodingLaneSource(Options.Create(new CodingLaneOptions { Lanes = [new CodingLane("alpha", "OpenAI", "m"), new CodingLane("beta", "OpenAI", "m")] })),
            new Reviewers(), Options.Create(new ModelPanelReviewOptions()));
        // The revision's last field is the worktree hash that PrepareChangeAsync compares.
        // Changing it to "other" makes the revision stale.
        var revision = new GitReviewRevision(new GitReviewSource("/repo", "abc"), "a.txt", null, "100644 x 0\ta.txt", "hash");
        var empty = new GitReviewDiff(GitReviewSide.Staged, "", [], [], false, null, false);
        // One hunk: the header "-1,2 +1,2" is followed by one context line, one added line and one
        // removed line, so the expected LineCount is 3 and HunkCount is 1.
        var diff = "diff --git a/a.txt b/a.txt\n--- a/a.txt\n+++ b/a.txt\n@@ -1,2 +1,2 @@\n line 1\n+line 2\n-line two\n";
        var change = new GitChangeReview(revision, empty,
            new GitReviewDiff(GitReviewSide.Unstaged, diff, [new GitReviewHunk("h1", diff[diff.IndexOf("@@")..])], [], false, null, true), null);
        // Counts how often the review invokes the callback. This two-reviewer run expects 2.
        var cycles = 0;

        var input = await panel.PrepareChangeAsync(change, revision, GitReviewSide.Unstaged);
        var run = await panel.ReviewChangeAsync("c1", input, new StructuredReviewPick("alpha", "OpenAI", "m1"), new StructuredReviewPick("beta", "OpenAI", "m2"),
            _ => { cycles++; return Task.CompletedTask; });

        Assert.Equal((1, 3, 2), (run.HunkCount, run.LineCount, cycles));
        Assert.Equal(StructuredReviewOutcome.FindingsPresent, run.Opinions[0].Outcome);
        // The finding's "b/a.txt" comes back as "a.txt", with the diff's b/ prefix removed, and
        // keeps its line and side.
        Assert.Equal(("a.txt", 2, StructuredReviewLineSide.After), (run.Opinions[0].Findings[0].File, run.Opinions[0].Findings[0].StartLine, run.Opinions[0].Findings[0].Side));
        Assert.Equal(StructuredReviewOutcome.Invalid, run.Opinions[1].Outcome);
        // A revision with a different worktree hash is refused. Asking for the staged side, whose
        // diff here is empty, is refused as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => panel.PrepareChangeAsync(change, revision with { WorktreeHash = "other" }, GitReviewSide.Unstaged));
        await Assert.ThrowsAsync<InvalidOperationException>(() => panel.PrepareChangeAsync(change, revision, GitReviewSide.Staged));
    }
}
