/*
 * Tests that the progress reader combines a goal's results, reports and receipts into per-site
 * progress. A leased worker records two results and a report, plus one read-only receipt that
 * mentions links. The assertions then check the site grouping, the contribution taken from the
 * report, and the activity links.
 */
using MileVan.Hosting.Goals;
using MileVan.Tests.Hosting;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Tests.Goals;

public sealed class GoalProgressReaderTests
{
    [Fact]
    public async Task Progress_groups_results_by_website_with_the_reports_contribution_and_lists_public_links_only()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var results = new FileGoalResults(profile.Paths, store);
        var reports = new FileGoalReports(profile.Paths, store);
        var now = DateTimeOffset.UtcNow;
        var goal = await store.CreateOrJoinAsync(new ContinualObjectiveStart("lanverel-code", "c1", "k1", "coding.goal.v1", "Announce the release"), now);
        var lease = (await store.TryClaimAsync(goal.Id, goal.Version, "worker", now, now.AddMinutes(5)))!;
        var post = await results.RecordAsync(goal.Id, "c1", lease.LeaseToken,
            new GoalResultDraft(GoalResultKind.Post, "Release post") { Url = "https://www.example.com/p/1", ExternalId = "p1" });
        // The email result has no URL.
        await results.RecordAsync(goal.Id, "c1", lease.LeaseToken, new GoalResultDraft(GoalResultKind.Email, "Mail to the list"));
        // The report refers to the post by its external id "p1". Its Achieved text becomes that
        // post's contribution.
        await reports.RecordAsync(goal.Id, "c1", lease.LeaseToken,
            new GoalReportDraft(DateOnly.FromDateTime(DateTime.UtcNow), "Posted") { Achieved = "Reached the forum", ResultIds = ["p1"] });
        // A read-only receipt whose text holds one public link and one localhost link.
        await store.UpsertReceiptAsync(goal.Id, lease.LeaseToken, new ContinualToolReceipt(goal.Id, lease.Attempt, 1, "call-1", "web.read",
            ContinualToolReceiptState.Completed, ContinualSideEffectClass.ReadOnly, "{}", "Read https://news.example.org/a and http://localhost:5000/x", false, now, now));

        var progress = (await new GoalProgressReader(store, results, reports, new FileGoalLedger(store)).ReadAsync(goal.Id))!;

        var site = Assert.Single(progress.Sites, s => s.Site == "example.com");
        Assert.Equal((post.Id, "Reached the forum"), (Assert.Single(site.Outcomes).Id, site.Outcomes[0].Contribution));
        // The email result forms the other group and has no contribution, since no report named
        // it.
        Assert.Null(Assert.Single(progress.Sites, s => s.Site != "example.com").Outcomes[0].Contribution);
        // Activity lists only the public link's host; the localhost link is left out.
        Assert.Equal("news.example.org", Assert.Single(progress.Activity).Site);
        Assert.Equal(2, progress.ResultsTotal);
        // An unknown goal id gives null rather than empty progress.
        Assert.Null(await new GoalProgressReader(store, results, reports, new FileGoalLedger(store)).ReadAsync(Guid.NewGuid()));
    }
}
