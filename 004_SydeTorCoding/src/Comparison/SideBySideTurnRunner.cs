/*
 * Builds a delegate that runs one pane of a comparison as a separate coding turn and reports its
 * progress. The delegate opens a service scope, resolves the workspace of the source conversation
 * and starts a turn under a new conversation id. It folds each turn event it handles into a new
 * pane snapshot and reports that snapshot after the event. Events it does not handle produce no
 * report. It returns the last snapshot after checking for cancellation.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Comparison;

/// <summary>
/// Runs each side of a comparison as a coding turn of its own on the side's lane and model, in the checkout of the
/// conversation it compares for but apart from that conversation, with read-only tools so neither side changes what
/// the other reads.
/// </summary>
public static class SideBySideTurnRunner
{
    /// <summary>A pane runner for a comparison started from <paramref name="conversationId"/>.</summary>
    public static SideBySidePaneRunner For(IServiceProvider services, string conversationId) =>
        async (pane, prompt, progress, ct) =>
        {
            // The scope is disposed when the delegate finishes. A workspace resolver is optional:
            // when none is registered, the request carries a null workspace.
            await using var scope = services.CreateAsyncScope();
            var resolver = scope.ServiceProvider.GetService<ICodingWorkspaceResolver>();
            // The "-sbs-" suffix with a fresh GUID gives each pane its own conversation id, for
            // example "abc-sbs-3f2e…", so neither pane's turn writes into the source conversation
            // or the other pane.
            var request = new CodingTurnRequest
            {
                ConversationId = $"{conversationId}-sbs-{Guid.NewGuid():N}",
                UserMessage = prompt,
                Workspace = resolver is null ? null : await resolver.ResolveAsync(conversationId, ct).ConfigureAwait(false),
                LaneName = pane.LaneName,
                ModelOverride = pane.Model,
                AllowHandOff = false,
                RememberModelResponses = false,
                PlanMode = true,
                ContextEngineEnabled = pane.ContextEngineEnabled,
            };
            // Every later change makes a new copy with `with`, so each reported snapshot is a
            // separate instance.
            var snapshot = new SideBySidePaneSnapshot
            {
                Label = pane.Label,
                LaneName = pane.LaneName,
                ModelDisplay = pane.Model,
                Status = SideBySidePaneStatus.Running,
                ContextEngineEnabled = pane.ContextEngineEnabled,
            };
            // Tool call ids are kept in the order the calls started, matching the entries in
            // snapshot.Tools, so a call's index here is its slot in Tools.
            var calls = new List<string>();
            await foreach (var turnEvent in services.GetRequiredService<ICodingTurnOrchestrator>().RunAsync(request, ct).ConfigureAwait(false))
            {
                switch (turnEvent)
                {
                    // An empty model name keeps pane.Model as the display name, and the event is
                    // not reported.
                    case TurnStarted started when started.Model.Length > 0:
                        snapshot = snapshot with { ModelDisplay = started.Model };
                        break;
                    case TextChunk chunk:
                        snapshot = snapshot with { Text = snapshot.Text + chunk.Delta };
                        break;
                    case ToolCallStarted call:
                        calls.Add(call.ToolCallId);
                        snapshot = snapshot with { Tools = [.. snapshot.Tools, new(call.ToolName, IsRunning: true, Succeeded: false)] };
                        break;
                    // The completed call replaces its entry at the same slot, so the tool order
                    // stays the same. A completion with an unknown id falls to the default case
                    // and is ignored.
                    case ToolCallCompleted done when calls.IndexOf(done.ToolCallId) is var index and >= 0:
                        var tools = snapshot.Tools.ToArray();
                        tools[index] = new(done.ToolName, IsRunning: false, Succeeded: !done.IsError);
                        snapshot = snapshot with { Tools = tools };
                        break;
                    // Usage reports are summed: reports of 100/20 and 50/10 tokens give 150 input
                    // and 30 output.
                    case TurnUsageReported usage:
                        snapshot = snapshot with
                        {
                            InputTokens = snapshot.InputTokens + usage.InputTokens,
                            OutputTokens = snapshot.OutputTokens + usage.OutputTokens,
                        };
                        break;
                    case TurnCompleted completed:
                        // The final text replaces the streamed text only when the event says it
                        // does, or when nothing was streamed. For example, streamed "Hel" and
                        // final "Hello" without ReplacesStreamedText keeps "Hel".
                        if (!string.IsNullOrEmpty(completed.FinalText) && (completed.ReplacesStreamedText || snapshot.Text.Length == 0))
                            snapshot = snapshot with { Text = completed.FinalText };
                        if (completed.Error is not null)
                            snapshot = snapshot with { Status = SideBySidePaneStatus.Error, ErrorMessage = completed.ErrorMessage ?? completed.Error };
                        break;
                    case TurnErrored errored:
                        snapshot = snapshot with { Status = SideBySidePaneStatus.Error, ErrorMessage = errored.Message };
                        break;
                    default:
                        // Skips the progress report for events that changed nothing.
                        continue;
                }
                progress.Report(snapshot);
            }
            // A stopped side ends its turn quietly; the comparison marks it stopped.
            ct.ThrowIfCancellationRequested();
            return snapshot;
        };
}
