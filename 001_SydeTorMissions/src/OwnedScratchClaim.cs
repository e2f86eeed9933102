namespace SydeTor.Missions;

/// <summary>A goal's claim on a scratch checkout: the checkout's physical path, the goal and conversation holding it.</summary>
public sealed record OwnedScratchClaim(string Path, string GoalId, string ConversationId, DateTime ClaimedUtc);
