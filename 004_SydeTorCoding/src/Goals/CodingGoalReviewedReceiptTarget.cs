namespace SydeTor.Coding.Goals;

/// <summary>One uncertain receipt that the owner reviewed, named by its attempt, call and fingerprint.</summary>
/// <param name="Attempt">The receipt's attempt.</param>
/// <param name="ToolCallId">The receipt's call id.</param>
/// <param name="ReceiptSha256">The receipt's fingerprint as the owner saw it.</param>
public sealed record CodingGoalReviewedReceiptTarget(int Attempt, string ToolCallId, string ReceiptSha256);
