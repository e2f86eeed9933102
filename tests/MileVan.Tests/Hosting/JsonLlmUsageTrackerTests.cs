using MileVan.Hosting.Llm;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Tests.Hosting;

public class JsonLlmUsageTrackerTests
{
    [Fact]
    public async Task Usage_is_kept_without_prompt_text_and_summed_by_function_and_model()
    {
        using var profile = new TempProfile();
        var tracker = new JsonLlmUsageTracker(profile.Paths);
        await tracker.TrackUsageAsync(new LlmUsageRecord { FunctionType = "coding", Model = "m1", TotalTokens = 10, EstimatedCost = 0.5m, PromptText = "hello secret" });
        await tracker.TrackUsageAsync(new LlmUsageRecord { FunctionType = "review", Model = "m1", TotalTokens = 5, EstimatedCost = 0.25m });

        var reopened = new JsonLlmUsageTracker(profile.Paths);
        var summary = await reopened.GetCostSummaryAsync();
        // The function filter ignores case, so "CODING" finds "coding".
        var recent = await reopened.GetRecentUsageAsync("CODING");

        // Totals sum both records: 0.5 + 0.25 = 0.75 in cost and 10 + 5 = 15 tokens over 2
        // requests.
        Assert.Equal((0.75m, 2, 15), (summary.TotalCost, summary.TotalRequests, summary.TotalTokens));
        Assert.Equal(15, summary.TokensByModel["m1"]);
        Assert.Null(Assert.Single(recent).PromptText);
        Assert.DoesNotContain("hello secret", string.Concat(Directory.GetFiles(profile.Paths.RootDirectory, "*", SearchOption.AllDirectories).Select(File.ReadAllText)));
    }

    [Fact]
    public async Task An_unreadable_usage_file_that_cannot_be_moved_aside_is_not_overwritten()
    {
        using var profile = new TempProfile();
        File.WriteAllText(profile.Paths.UsagePath, "[{\"Model\":");
        // Every quarantine name of the next minute is taken, so the file cannot be moved aside.
        var now = DateTime.UtcNow;
        // Names are stamped to the second, so 62 names cover two seconds back and the whole next
        // minute.
        for (var second = -2; second < 60; second++)
            File.WriteAllText(profile.Paths.UsagePath + $".corrupt-{now.AddSeconds(second):yyyyMMddHHmmss}", "");
        var tracker = new JsonLlmUsageTracker(profile.Paths);

        await tracker.TrackUsageAsync(new LlmUsageRecord { FunctionType = "coding", Model = "m1", TotalTokens = 10 });

        // When the file cannot be moved aside, the unreadable file is left untouched.
        Assert.Equal("[{\"Model\":", File.ReadAllText(profile.Paths.UsagePath));
    }
}
