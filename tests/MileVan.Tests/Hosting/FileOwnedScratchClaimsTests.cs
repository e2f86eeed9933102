using MileVan.Hosting;
using SydeTor.Missions;

namespace MileVan.Tests.Hosting;

public sealed class FileOwnedScratchClaimsTests
{
    [Fact]
    public void A_checkout_claimed_by_one_goal_is_refused_to_another_until_released()
    {
        using var profile = new TempProfile();
        var claims = new FileOwnedScratchClaims(profile.Paths);
        var first = new OwnedScratchClaim("/scratch/a", "goal-1", "conv-1", DateTime.UtcNow);

        Assert.True(claims.TryRecord(first));
        // The same goal may record again, from another store and at a later time; Find still
        // returns the first claim.
        Assert.True(new FileOwnedScratchClaims(profile.Paths).TryRecord(first with { ClaimedUtc = DateTime.UtcNow.AddHours(1) }));
        Assert.False(claims.TryRecord(first with { GoalId = "goal-2" }));
        Assert.Equal(first, claims.Find("/scratch/a"));

        claims.Release("/scratch/a");
        Assert.True(claims.TryRecord(first with { GoalId = "goal-2" }));
    }

    [Fact]
    public void An_unreadable_claim_file_fails_closed()
    {
        using var profile = new TempProfile();
        File.WriteAllText(Path.Combine(profile.Paths.RootDirectory, "owned-claims.json"), "{not json");

        // A corrupt file throws instead of reading as "no claims", so no checkout can be handed
        // out twice.
        Assert.Throws<InvalidDataException>(() => new FileOwnedScratchClaims(profile.Paths).Find("/scratch/a"));
    }
}
