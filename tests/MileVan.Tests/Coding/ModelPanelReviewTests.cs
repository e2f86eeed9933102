using Microsoft.Extensions.Options;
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
        var result = await Panel("alpha", "beta").ReviewAsync(new ModelPanelReviewRequest("Which is best?", null, null, "c1", null, null));

        Assert.True(result.Success);
        Assert.Equal(new ModelPanelPick("beta", null), result.Winner);
        Assert.Contains("answer from alpha", result.Summary);
    }

    [Fact]
    public async Task A_panel_of_one_is_refused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Panel("alpha").ReviewAsync(new ModelPanelReviewRequest("Which is best?", null, null, "c1", null, null)));
    }
}
