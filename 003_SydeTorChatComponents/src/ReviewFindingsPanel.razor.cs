/*
 * Code-behind for a Blazor panel that summarises a code review of one diff side and lets the user
 * pick reviewers and start a run. The parent supplies all data through parameters and receives
 * changed reviewer choices and run requests through event callbacks. The panel's only own state is
 * a selection error message. UpdateAsync clears that message and forwards a choice change.
 * RunAsync either drops the request, sets the message, or forwards the run.
 */
using Microsoft.AspNetCore.Components;

namespace SydeTor.Chat.Components;

public partial class ReviewFindingsPanel : ComponentBase
{
    /// <summary>
    /// Set by RunAsync when a reviewer pick is incomplete; cleared by UpdateAsync and by a run that
    /// is forwarded.
    /// </summary>
    private string? _selectionError;

    [Parameter, EditorRequired]
    public string SideLabel { get; set; } = "";

    [Parameter]
    public string? InputClass { get; set; }

    [Parameter]
    public string ButtonClass { get; set; } = "chat-changes__btn";

    [Parameter]
    public string WorkingModel { get; set; } = "Automatic";

    [Parameter]
    public string WorkingFallback { get; set; } = "Unknown";

    [Parameter]
    public IReadOnlyList<ReviewReviewerLane> Lanes { get; set; } = Array.Empty<ReviewReviewerLane>();

    [Parameter]
    public ReviewReviewerChoices Choices { get; set; } = new ReviewReviewerChoices(null, null, false);

    [Parameter]
    public ReviewFindingsView? View { get; set; }

    [Parameter]
    public string? Notice { get; set; }

    [Parameter]
    public string? HoldReason { get; set; }

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public bool AnotherReviewBusy { get; set; }

    [Parameter]
    public ReviewReviewerCatalog? PrimaryCatalog { get; set; }

    [Parameter]
    public ReviewReviewerCatalog? SecondCatalog { get; set; }

    [Parameter]
    public EventCallback<string> LoadPrimaryCatalog { get; set; }

    [Parameter]
    public EventCallback<string> LoadSecondCatalog { get; set; }

    [Parameter]
    public EventCallback<ReviewReviewerChoices> ChoicesChanged { get; set; }

    [Parameter]
    public EventCallback<ReviewReviewerChoices> OnRun { get; set; }

    [Parameter]
    public EventCallback<bool> OnViewed { get; set; }

    /// <summary>
    /// Busy takes precedence, then a view with a latest run is required. Stale or unknown freshness
    /// replaces the outcome text. Only runs with one or two opinions produce an outcome; any other
    /// count gives an empty string. For example, 3 findings plus a timed-out second opinion gives
    /// "3 findings · Second opinion: Review timed out".
    /// </summary>
    private string Summary =>
        Busy
            ? "Review in progress…"
            : View is { LatestRun: { } run } view
            ? view.Freshness switch
            {
                ReviewFindingsFreshness.Stale => "Stale · File revision changed",
                ReviewFindingsFreshness.Unknown => "Revision freshness unknown",
                _ => run.Opinions switch
                {
                    [var primary] => Outcome(primary),
                    [var primary, var second] => Outcome(primary) + " · Second opinion: " + Outcome(second),
                    _ => ""
                }
            }
            : "";

    private Task UpdateAsync(EventCallback<ReviewReviewerChoices> change, ReviewReviewerChoices choices)
    {
        _selectionError = null;
        return change.InvokeAsync(choices);
    }

    private Task RunAsync(EventCallback<ReviewReviewerChoices> run, ReviewReviewerChoices choices)
    {
        // Requests are dropped without an error when the choices differ from the current Choices
        // parameter, or while either review is busy or a hold reason is set.
        if (choices != Choices || Busy || AnotherReviewBusy || HoldReason != null)
        {
            return Task.CompletedTask;
        }

        // The second pick is checked only when UseSecond is on.
        if (!HasModel(choices.Primary) || (choices.UseSecond && !HasModel(choices.Second)))
        {
            _selectionError = "Choose a provider and enter a model ID for each reviewer.";
            return Task.CompletedTask;
        }

        _selectionError = null;
        return run.InvokeAsync(choices);
    }

    /// <summary>
    /// A pick counts only if its model is not blank and some lane matches both its Name and
    /// Provider, so an empty Lanes list rejects every pick.
    /// </summary>
    private bool HasModel(ReviewReviewerPick? pick) =>
        pick is not null
        && !string.IsNullOrWhiteSpace(pick.Model)
        && Lanes.Any(lane => lane.Name == pick.Lane && lane.Provider == pick.Provider);

    /// <summary>
    /// Exactly one finding uses the singular, and any state not listed reads "Review unavailable".
    /// </summary>
    private static string Outcome(ReviewOpinionView opinion) => opinion.State switch
    {
        ReviewOpinionState.Findings =>
            opinion.Findings.Count == 1 ? "1 finding" : $"{opinion.Findings.Count} findings",
        ReviewOpinionState.Empty => "No findings reported",
        ReviewOpinionState.Refused => "Reviewer refused",
        ReviewOpinionState.Malformed => "Invalid review output",
        ReviewOpinionState.Timeout => "Review timed out",
        ReviewOpinionState.Held => "Review held",
        _ => "Review unavailable"
    };

    private static string Location(ReviewFindingView finding) => finding.StartLine == finding.EndLine
        ? $"{finding.SourceSide}, line {finding.StartLine}"
        : $"{finding.SourceSide}, lines {finding.StartLine}–{finding.EndLine}";

    /// <summary>
    /// A hunk count of 0 means coverage is unknown. Other counts, such as 1 hunk over 12 lines,
    /// give "Complete diff · 1 hunk · 12 lines".
    /// </summary>
    private static string Coverage(ReviewFindingsRunView run) => run.HunkCount switch
    {
        0 => "Diff coverage unavailable.",
        var count => $"Complete diff · {count} {(count == 1 ? "hunk" : "hunks")} · {run.LineCount} {(run.LineCount == 1 ? "line" : "lines")}"
    };
}
