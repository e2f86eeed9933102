using Microsoft.AspNetCore.Components;
using SydeTor.Chat.Components;
using SydeTor.Coding.Review;

namespace MileVan.App.Components.Chat;

public partial class LocalChangeReview
{
    /// <summary>
    /// The findings area of one diff side: the saved review of the revision on screen, the reviewer picker
    /// (review-only lanes of <see cref="ReviewerWorkspace"/>), and the run and viewed actions, each bound to the
    /// view and load generation it was rendered against.
    /// </summary>
    private RenderFragment FindingsPanel(GitReviewSide side) => builder =>
    {
        // The values read here are captured by the callbacks below. A click therefore acts on the
        // findings, generation and choices of this render, even if the fields change before the
        // click is handled.
        var shown = _findings.GetValueOrDefault(side);
        var generation = _generation;
        var choices = ReviewerChoices;
        // Native lanes are left out of the reviewer picker. With no ReviewerWorkspace the list is
        // empty.
        var lanes = ReviewerWorkspace?.Lanes.Where(lane => !lane.IsNative)
            .Select(lane => new ReviewReviewerLane(lane.Name, lane.Provider, lane.Model)).ToArray() ?? [];
        builder.OpenComponent<ReviewFindingsPanel>(0);
        // Keying by side keeps one panel instance per diff side, so one side's component state is
        // never handed to the other.
        builder.SetKey(side);
        builder.AddComponentParameter(1, nameof(ReviewFindingsPanel.ButtonClass), "sess-btn");
        builder.AddComponentParameter(2, nameof(ReviewFindingsPanel.WorkingModel),
            RouteLabel(WorkingRoutes?.StartingLane, WorkingRoutes?.StartingModel, "Automatic"));
        builder.AddComponentParameter(3, nameof(ReviewFindingsPanel.WorkingFallback), FallbackLabel);
        builder.AddComponentParameter(4, nameof(ReviewFindingsPanel.Lanes), lanes);
        builder.AddComponentParameter(5, nameof(ReviewFindingsPanel.Choices), choices);
        builder.AddComponentParameter(6, nameof(ReviewFindingsPanel.View), ProjectFindings(shown));
        builder.AddComponentParameter(7, nameof(ReviewFindingsPanel.Notice), FindingsNotice(side));
        builder.AddComponentParameter(8, nameof(ReviewFindingsPanel.HoldReason), ReviewHold(side, shown));
        builder.AddComponentParameter(9, nameof(ReviewFindingsPanel.Busy), _runningReview == side);
        // Busy marks a review running on this side. AnotherReviewBusy is true only when a review
        // runs on the other side, so the two are never both true.
        builder.AddComponentParameter(10, nameof(ReviewFindingsPanel.AnotherReviewBusy), _runningReview is { } running && running != side);
        builder.AddComponentParameter(11, nameof(ReviewFindingsPanel.PrimaryCatalog), _primaryCatalog);
        builder.AddComponentParameter(12, nameof(ReviewFindingsPanel.SecondCatalog), _secondCatalog);
        builder.AddComponentParameter(13, nameof(ReviewFindingsPanel.LoadPrimaryCatalog),
            EventCallback.Factory.Create<string>(this, lane => LoadReviewerCatalogAsync(generation, false, lane)));
        builder.AddComponentParameter(14, nameof(ReviewFindingsPanel.LoadSecondCatalog),
            EventCallback.Factory.Create<string>(this, lane => LoadReviewerCatalogAsync(generation, true, lane)));
        builder.AddComponentParameter(15, nameof(ReviewFindingsPanel.ChoicesChanged),
            EventCallback.Factory.Create<ReviewReviewerChoices>(this, next => ChangeReviewersAsync(generation, choices, next)));
        builder.AddComponentParameter(16, nameof(ReviewFindingsPanel.OnRun),
            EventCallback.Factory.Create<ReviewReviewerChoices>(this, picked => StartFindingsAsync(side, shown, generation, picked)));
        builder.AddComponentParameter(17, nameof(ReviewFindingsPanel.OnViewed),
            EventCallback.Factory.Create<bool>(this, viewed => SaveViewedAsync(side, shown, generation, viewed)));
        builder.CloseComponent();
    };
}
