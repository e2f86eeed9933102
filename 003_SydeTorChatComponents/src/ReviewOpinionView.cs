namespace SydeTor.Chat.Components;

/// <summary>One reviewer's opinion in a review run.</summary>
/// <param name="Requested">The reviewer that was asked.</param>
/// <param name="OperationalRoute">The route that actually answered, when known.</param>
/// <param name="ReportedModel">The model the provider reported, when known.</param>
/// <param name="State">The outcome of the opinion.</param>
/// <param name="Findings">The findings it reported.</param>
/// <param name="Notice">A note about the opinion, if any.</param>
public sealed record ReviewOpinionView(
    ReviewReviewerPick Requested,
    string? OperationalRoute,
    string? ReportedModel,
    ReviewOpinionState State,
    IReadOnlyList<ReviewFindingView> Findings,
    string? Notice);
