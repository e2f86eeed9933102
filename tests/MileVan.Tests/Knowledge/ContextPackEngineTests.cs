/*
 * Checks how context is gathered and ranked. The pack engine runs retrieval lanes, stays within a
 * token budget with a source for every kept item, and records each lane attempt. A lane that
 * throws is logged and its partial items are dropped. The file also checks fusing lexical and
 * semantic hit lists and resolving "last week" from a fixed clock.
 */
using SydeTor.Abstractions.Context;
using SydeTor.Knowledge;

namespace MileVan.Tests.Knowledge;

public class ContextPackEngineTests
{
    /// <summary>
    /// A fixed clock, so item ages and the last-week window come out the same on every run; this
    /// moment falls on a Wednesday.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 12, 9, 0, 0, TimeSpan.Zero);

    /// <summary>A lane that adds one message-evidence item and its source for each text.</summary>
    private static DelegateContextRetrievalLane Lane(string name, double relevance, params string[] texts) =>
        new(name, phase: 0, order: 0, (context, _) =>
        {
            // For text i, the item and its source are dated i + 1 days before Now and relevance
            // drops by 0.1 per index, so a lane at 0.9 scores its items 0.9 and 0.8.
            for (var i = 0; i < texts.Length; i++)
            {
                var id = $"{name}-{i}";
                context.Sources.Add(new ContextSource { Id = "src-" + id, Kind = "message", Title = "Invoice 4471", ObservedAt = Now.AddDays(-i - 1) });
                context.Items.Add(new ContextItem
                {
                    Id = id,
                    Kind = "message-evidence",
                    Text = texts[i],
                    SourceIds = ["src-" + id],
                    Tags = [name],
                    Relevance = relevance - i * 0.1,
                    Confidence = 0.9,
                    ObservedAt = Now.AddDays(-i - 1)
                });
            }
            return Task.CompletedTask;
        });

    [Fact]
    public async Task A_pack_is_built_from_two_lanes_within_its_token_budget()
    {
        // The filler is repeated three times so each of the four items is long enough that a
        // 220-token budget cannot hold them all.
        var filler = string.Concat(Enumerable.Repeat(" The invoice 4471 payment was recorded by the billing desk.", 3));
        var engine = new ContextPackEngine(
        [
            Lane("lexical", 0.9, "Invoice 4471 payment of $120 was received on March 3." + filler, "Invoice 4471 payment reminder was sent." + filler),
            Lane("semantic", 0.85, "The payment for invoice 4471 cleared the bank." + filler, "Invoice 4471 payment receipt attached." + filler),
        ]);

        var pack = await engine.BuildContextPackAsync(new ContextPackRequest
        {
            Query = "invoice 4471 payment",
            Now = Now,
            Policy = new ContextPolicy { MaxTokens = 220, MaxSources = 10 }
        });

        Assert.Contains(pack.Items, i => i.Tags.Contains("lexical"));
        Assert.Contains(pack.Items, i => i.Tags.Contains("semantic"));
        // At most three of the four items fit, yet both lanes must still be represented.
        Assert.InRange(pack.Items.Count, 1, 3);
        Assert.True(pack.EstimatedTokens <= 220);
        // Every source in the pack is cited by some kept item, and every cited source is present.
        Assert.Equal(pack.Items.SelectMany(i => i.SourceIds).Distinct().Order(), pack.Sources.Select(s => s.Id).Order());
        Assert.All(pack.Coverage.Attempts, a => Assert.Equal("completed", a.Status));
    }

    [Fact]
    public async Task A_failing_lane_is_recorded_and_its_partial_writes_are_rolled_back()
    {
        // The lane adds an item before throwing, so the engine has to undo that write.
        var failing = new DelegateContextRetrievalLane("broken", 0, 1, (context, _) =>
        {
            context.Items.Add(new ContextItem { Id = "half", Kind = "message-evidence", Text = "invoice 4471 half written" });
            throw new IOException("index offline");
        });
        var engine = new ContextPackEngine([Lane("lexical", 0.9, "Invoice 4471 payment of $120 was received."), failing]);

        var pack = await engine.BuildContextPackAsync(new ContextPackRequest { Query = "invoice 4471 payment", Now = Now });

        Assert.DoesNotContain(pack.Items, i => i.Id == "half");
        Assert.Contains(pack.Coverage.Attempts, a => a is { Lane: "broken", Status: "failed", Reason: "IOException" });
        // One failed lane leaves coverage partial rather than failing the build.
        Assert.Equal("partial", pack.Coverage.Status);
    }

    [Fact]
    public void Lexical_and_semantic_hits_are_fused_with_hits_in_both_lists_first()
    {
        // Item b is in both lists, while a and c each appear in only one.
        var fused = ContextRetrievalFusion.FuseLexicalAndSemantic<string, string>(
            [("a", "lexical only", 0.9), ("b", "both", 0.7)],
            [("b", "both", 0.6), ("c", "semantic only", 0.7)]);

        // The item found in both lists comes first, ahead of both single-list items.
        Assert.Equal(["both", "semantic only", "lexical only"], fused.Select(c => c.Item));
        Assert.Equal((2, 1), (fused[0].LexicalRank, fused[0].SemanticRank));
        // The expected blended relevance of the lexical-only item is 0.5 × (1/61) ÷ (2/61) = 0.25.
        Assert.Equal(0.5 * (1.0 / 61) / (2.0 / 61), fused.Single(c => c.Item == "lexical only").BlendedRelevance, 6);
    }

    [Fact]
    public void Last_week_resolves_to_the_previous_monday_to_sunday()
    {
        // With Now on a Wednesday, last week runs from the Monday nine days earlier to the Sunday
        // three days earlier.
        var window = ContextTemporalGrounding.TryResolveRequestWindow("what did I spend last week?", Now);

        Assert.NotNull(window);
        Assert.Equal((new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 9)), (window.Start, window.End));
        Assert.Equal("2025-03-03 through 2025-03-09", window.IsoRange);
        Assert.True(window.ShouldSearchNearbyPreviousMonth);
        // A question with no time phrase resolves to no window.
        Assert.Null(ContextTemporalGrounding.TryResolveRequestWindow("what did I spend?", Now));
    }
}
