using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Chat.Components;

namespace MileVan.App.Components.Chat;

/// <summary>
/// The change review of a task's checkout: who reviews, the current run (running, failed, cancelled or
/// its answer) and the actions that start, retry, restart or cancel it, or hand its findings to the agent.
/// </summary>
public partial class CodingReviewControl : ComponentBase
{
    /// <summary>The run that read the shown file as it is now; null when none did.</summary>
    [Parameter] public CodingReviewRun? Run { get; set; }

    /// <summary>Whether the task has a goal, so the workspace can be assessed against it.</summary>
    [Parameter] public bool GoalMode { get; set; }

    [Parameter] public bool BusyAction { get; set; }
    [Parameter] public string BusyMessage { get; set; } = "";
    [Parameter] public EventCallback OnStart { get; set; }
    [Parameter] public EventCallback OnAssessWorkspace { get; set; }
    [Parameter] public EventCallback OnOpenModelPicker { get; set; }
    [Parameter] public EventCallback<CodingReviewRun> OnRetry { get; set; }
    [Parameter] public EventCallback<CodingReviewRun> OnRestart { get; set; }
    [Parameter] public EventCallback<CodingReviewRun> OnCancel { get; set; }
    [Parameter] public EventCallback<CodingReviewRun> OnFixWithAgent { get; set; }
    [Parameter] public EventCallback<CodingReviewRun> OnFixInBackground { get; set; }

    /// <summary>Whether the task runs as a goal job, whose queued work continues on its own (a fix can be queued).</summary>
    [Parameter] public bool AcknowledgedPolicy { get; set; }

    /// <summary>The task's reviewer picks as the page read them.</summary>
    [Parameter] public ReviewReviewerChoices Reviewers { get; set; } = new();

    [Parameter] public WorkspaceSessionInfo? Session { get; set; }

    /// <summary>The reviewer drafts, and the token that ends with the task's runner.</summary>
    [Parameter] public ReviewReviewerScope? Review { get; set; }

    private bool Closed => Review?.CancellationToken.IsCancellationRequested == true;

    private bool Stale => Review is { } review && Session is { } session && review.Drafts.Read(session.Id) != Reviewers;

    private bool Locked => Closed || BusyAction || Stale;

    private string ReviewerText => Reviewers.Primary is not { } primary
        ? "the task's model"
        : primary.Model + (Reviewers.UseSecond && Reviewers.Second is { } second ? ", " + second.Model : "");

    private static string Title(CodingReviewRun run) =>
        (run.Mode == CodingReviewMode.Assessment ? "Workspace assessment" : "Review") + " by " + string.Join(", ", run.Reviewers)
        + run.State switch
        {
            CodingReviewState.Running => ": running…",
            CodingReviewState.Failed => ": failed.",
            CodingReviewState.Cancelled => ": cancelled.",
            _ => ":",
        };
}
