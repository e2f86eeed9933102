using System.Text.RegularExpressions;

namespace SydeTor.Coding.Review;

/// <summary>
/// Tells a request for a second opinion (a review, critique or sanity check, or which of several
/// approaches is best) and frames it so the agent answers it through the model panel (review.panel).
/// </summary>
public static partial class ModelPanelReviewPrompts
{
    /// <summary>True when <paramref name="message"/> asks for a review, critique, second opinion or sanity check, or for the best of several approaches.</summary>
    public static bool RequestsReview(string? message) =>
        !string.IsNullOrWhiteSpace(message) && ReviewRequest().IsMatch(message);

    /// <summary>The message with the instruction to put its exact question and material to review.panel.</summary>
    public static string FrameRequest(string message) =>
        "The person asks for a second opinion. Call review.panel with their exact question and the material "
        + "it concerns, then report the winner, where the models disagree, and your own conclusion."
        + Environment.NewLine + Environment.NewLine + message;

    [GeneratedRegex(
        @"\b(?:review|critique|critici[sz]e|second\s+opinion|sanity[-\s]check|(?:which|what)\s+(?:of\s+(?:these|the)\s+)?(?:\w+\s+)?(?:approach|option|design|plan)e?s?\s+(?:is|would\s+be)\s+(?:the\s+)?best)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReviewRequest();
}
