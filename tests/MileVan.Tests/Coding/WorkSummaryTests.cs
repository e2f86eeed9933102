using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Coding.History;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Coding;

public sealed class WorkSummaryTests
{
    /// <summary>
    /// Returns only the sessions whose project and time span the scope covers.
    /// </summary>
    private sealed class Sessions(params HistorySessionDocument[] sessions) : IConversationHistorySource
    {
        public Task<IReadOnlyList<HistorySessionDocument>> LoadAsync(HistoryScope scope, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<HistorySessionDocument>>(
                [.. sessions.Where(s => scope.Covers(s.Project, s.CreatedUtc, s.LastActivityUtc))]);
    }

    /// <summary>
    /// Fixed lane set; the conversation id is ignored by both async lookups.
    /// </summary>
    private sealed class Lanes(params CodingLane[] lanes) : ICodingLaneSource
    {
        public CodingLaneSet GetLanes() => new(lanes);
        public ValueTask<CodingLaneSet> GetAdmissionLanesAsync(string conversationId, CancellationToken ct = default) => new(GetLanes());
        public ValueTask<CodingLaneSet> GetLanesAsync(string conversationId, CancellationToken ct = default) => new(GetLanes());
    }

    /// <summary>
    /// Answers each prompt with the given function, ignoring lane and token limit.
    /// </summary>
    private sealed class Model(Func<string, string> answer) : IModelPanelCompletion
    {
        public Task<string> CompleteAsync(CodingLane lane, string prompt, int maxTokens, CancellationToken ct) => Task.FromResult(answer(prompt));
    }

    [Fact]
    public void Periods_in_words_read_against_the_local_clock()
    {
        var now = new DateTime(2026, 10, 15, 14, 0, 0, DateTimeKind.Local); // a Thursday
        // Last week runs Monday 5 to Monday 12 October at local midnight, compared in UTC; case
        // and extra spaces in the phrase do not matter.
        Assert.True(SummaryPeriod.TryParse("Last  Week", now, out var lastWeek));
        Assert.Equal(new DateTime(2026, 10, 5).ToUniversalTime(), lastWeek.SinceUtc);
        Assert.Equal(new DateTime(2026, 10, 12).ToUniversalTime(), lastWeek.UntilUtc);
        Assert.True(SummaryPeriod.TryParse("past 10 days", now, out var days));
        Assert.Equal("in the past 10 days", days.Label);
        // A single date gives a one-day span, while unrecognised text and a date after now both
        // fail to parse.
        Assert.True(SummaryPeriod.TryParse("2026-10-01", now, out var day));
        Assert.Equal(TimeSpan.FromDays(1), day.UntilUtc - day.SinceUtc);
        Assert.False(SummaryPeriod.TryParse("some time ago", now, out _));
        Assert.False(SummaryPeriod.TryParse("2027-01-01", now, out _));
    }

    [Fact]
    public async Task Summary_hands_the_period_digest_to_the_lane_and_falls_back_to_it()
    {
        var now = DateTime.UtcNow;
        HistorySessionDocument Session(string project, string ask, DateTime at) =>
            new(ask, "Task " + ask, project, at, at, [new HistoryTurn(Guid.NewGuid(), ask, "done", at, at, false)]);
        // One session an hour old in /work/app and one forty days old in /work/site; only the
        // first falls within the past week.
        var history = new Sessions(Session("/work/app", "fix the parser", now.AddHours(-1)), Session("/work/site", "old work", now.AddDays(-40)));
        // DateTime.Now is passed because periods are read against local time.
        Assert.True(SummaryPeriod.TryParse("past week", DateTime.Now, out var week));
        // Captures the prompt the service hands to the model.
        var asked = "";
        var written = await new WorkSummaryService(history, new Lanes(new CodingLane("local", "Ollama", "m")),
            new Model(prompt => { asked = prompt; return "- Fixed the parser."; }), NullLogger<WorkSummaryService>.Instance)
            .SummarizeAsync(new WorkSummaryRequest(week, null, null));

        Assert.Contains("fix the parser", asked);
        Assert.DoesNotContain("old work", asked);
        Assert.True(written.ModelWritten);
        // The counts come from the single session in range, and the project is reported by its
        // last path segment, app.
        Assert.Equal(("local", 1, 1, "app"), (written.Lane, written.SessionCount, written.TurnCount, written.Projects.Single()));

        // With no lanes the service cannot ask a model, so it returns the digest itself, marked
        // not model-written and with a message set.
        var digest = await new WorkSummaryService(history, new Lanes(), new Model(_ => ""), NullLogger<WorkSummaryService>.Instance)
            .SummarizeAsync(new WorkSummaryRequest(week, null, null));
        Assert.False(digest.ModelWritten);
        Assert.Contains("fix the parser", digest.Summary);
        Assert.NotNull(digest.Message);
    }
}
