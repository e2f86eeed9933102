/*
 * Loads the sessions that a period and optional project cover, builds the plain activity digest,
 * and asks a model lane to rewrite it. Every returned result is marked completed and carries the
 * digest's counts. Only a non-blank model reply is marked model-written and named by its lane. An
 * empty period returns before any lane is resolved; a missing lane, a blank reply or a failed call
 * falls back to the digest text, with a message saying why.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.History;

/// <summary>
/// Turns a period of saved history into a written summary: the activity digest is handed to a model on the
/// requested lane (else the default lane); when no lane answers, the digest itself is the summary.
/// </summary>
public sealed class WorkSummaryService(
    IConversationHistorySource history,
    ICodingLaneSource lanes,
    IModelPanelCompletion completion,
    ILogger<WorkSummaryService> logger)
{
    private const int MaxTokens = 1200;

    /// <summary>The summary of <paramref name="request"/>'s period and project.</summary>
    public async Task<WorkSummaryResult> SummarizeAsync(WorkSummaryRequest request, CancellationToken ct = default)
    {
        var period = request.Period;
        // The scope only narrows loading; Build filters turns by creation time again, so a session
        // with none in the period drops out.
        var documents = await history.LoadAsync(period.ToScope(request.Project), ct).ConfigureAwait(false);
        var digest = WorkSummaryDigest.Build(documents, period);
        // ModelWritten follows whether a lane is passed, and only the successful model path passes
        // one.
        WorkSummaryResult Result(string summary, string? message, string? lane = null) => new(
            true, message, summary, period.Label, period.SinceUtc, period.UntilUtc,
            digest.SessionCount, digest.TurnCount, digest.Projects, lane, lane is not null);
        if (digest.IsEmpty)
            return Result($"No sessions had activity {period.Label}"
                + (request.Project is null ? "" : $" in {HistoryProjects.Name(request.Project)}") + ".", null);
        var lane = lanes.GetLanes().Resolve(request.Lane);
        if (lane is null)
            return Result(digest.Text, "No model lane is set up; this is the activity digest.");
        var prompt = $"""
            Write a short summary of the work below, done {period.Label}: what was worked on in each project, what was
            finished and what is still open. Use a few Markdown bullet points per project and do not invent anything.

            {digest.Text}
            """;
        try
        {
            var summary = await completion.CompleteAsync(lane, prompt, MaxTokens, ct).ConfigureAwait(false);
            // A blank reply counts as no summary and falls through to the digest.
            if (!string.IsNullOrWhiteSpace(summary))
                return Result(summary.Trim(), null, lane.Name);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Cancelling the caller's token propagates; any other failure is logged here and ends
            // in the digest fallback below.
            logger.LogWarning(exception, "Work summary on lane {Lane} failed.", lane.Name);
        }
        return Result(digest.Text, $"{lane.Name} did not write a summary; this is the activity digest.");
    }
}
