/*
 * Helpers for the Session component. A stateless singleton holds predicates and formatters used on
 * transcript entries, slash commands, lanes, costs and agents. The other classes each carry a
 * Session reference plus values captured for one callback. Their async work can therefore check
 * again after awaiting that the page is not disposed and is still on the same session, runner or
 * attach generation. They read private Session state such as _disposed, _lane, _runner and
 * _attachGeneration. UI updates go through Owner.InvokeAsync before StateHasChanged, and
 * ViewClosure also writes the goal-controls markup into a RenderTreeBuilder.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Components.Chat;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Continual;
using SydeTor.Chat.Components;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Review;
using MileVan.Hosting;
using MileVan.Hosting.Projects;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    /// <summary>
    /// One shared Instance serves every caller; the methods read only their arguments and keep no
    /// state.
    /// </summary>
    [Serializable]
    private sealed class StaticLambdas
    {
        public static readonly StaticLambdas Instance = new StaticLambdas();

        internal bool IsActiveToolCall(TranscriptEntry e)
        {
            // An entry that is not a ToolCallEntry becomes null here, so it never counts as an
            // active call.
            ToolCallEntry? tool = e as ToolCallEntry;

            return tool is not null && tool.State == ToolCallState.Active;
        }

        internal bool IsNotContinuation(UserEntry user)
        {
            return !user.IsContinuation;
        }

        internal string CommandName(SlashCommand c)
        {
            return c.Name;
        }

        internal string FormatSlashCommand(SlashCommand c)
        {
            return "/" + c.Name + " - " + c.Description;
        }

        internal string FormatCustomCommand(CustomCommand c)
        {
            // A command named "fix" with description "Fix bug" renders as "/fix - Fix bug (…)",
            // where the parenthesised part is whatever ExtensionFiles.Label returns for its
            // Source.
            return $"/{c.Name} - {c.Description} ({ExtensionFiles.Label(c.Source)})";
        }

        internal bool IsNonNativeLane(CodingLane l)
        {
            return !l.IsNative;
        }

        internal decimal CostValue(KeyValuePair<string, decimal> kv)
        {
            return kv.Value;
        }

        internal string FormatCost(KeyValuePair<string, decimal> kv)
        {
            // The fixed four-decimal format pads short values, so a pair ("m", 1.5m) renders as
            // "m: $1.5000".
            return $"{kv.Key}: ${kv.Value:0.0000}";
        }

        internal bool IsWaitingForModel(AgentRecord a)
        {
            // Only running agents qualify, and only while waiting on the model with no pending
            // inputs; a null RuntimeStatus gives false.
            if (a.State == AgentState.Running)
            {
                AgentRuntimeStatus? status = a.RuntimeStatus;

                return status is not null
                    && status.Activity == AgentActivity.WaitingForModel
                    && status.NeedsInputCount == 0;
            }

            return false;
        }

        internal bool NeedsAttention(AgentRecord a)
        {
            // With a null RuntimeStatus the lifted comparison null > 0 is false, so such an agent
            // needs attention only when Queued.
            return a.State == AgentState.Queued || a.RuntimeStatus?.NeedsInputCount > 0;
        }
    }

    private sealed class ProjectCommandsClosure
    {
        public Session Owner = null!;

        public string targetSessionId = null!;

        internal async Task<bool> OpenProjectCommandsAsync(string value)
        {
            // Gives up and returns false, without touching the UI, if the page was disposed, moved
            // to another session, or may not show project commands.
            if (Owner._disposed || Owner.SessionId != targetSessionId || !Owner.CanShowProjectCommands)
            {
                return false;
            }

            // The panel change runs on the renderer's dispatcher, because this method may be
            // called from outside it.
            await Owner.InvokeAsync(OpenProjectCommands);
            return true;
        }

        internal void OpenProjectCommands()
        {
            // StateHasChanged follows the state change so the opened panel shows on the next
            // render.
            Owner.OpenProjectCommandsFromHost();
            Owner.StateHasChanged();
        }
    }

    private sealed class RenderClosure
    {
        public int wait;

        public Session Owner = null!;

        internal async Task RenderAfterDelayAsync()
        {
            // A wait of zero or less skips the delay and renders at once.
            if (wait > 0)
            {
                await Task.Delay(wait);
            }

            // Both throttle fields are reset before the disposed check, so they are updated even
            // when no render follows.
            Interlocked.Exchange(ref Owner._renderScheduled, 0);
            Interlocked.Exchange(ref Owner._lastRender, Environment.TickCount64);
            if (Owner._disposed)
            {
                return;
            }

            // InvokeAsync can throw ObjectDisposedException if the renderer goes away after the
            // check above; that case is ignored.
            try
            {
                await Owner.InvokeAsync(RefreshAndRenderAsync);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        internal async Task RefreshAndRenderAsync()
        {
            // Checked again because disposal can happen between scheduling and the dispatcher
            // running this.
            if (Owner._disposed)
            {
                return;
            }

            // Any failure to refresh the record is ignored, so the component still re-renders with
            // the data it already has.
            try
            {
                await Owner.RefreshSessionRecordAsync(Owner.SessionId);
            }
            catch
            {
            }

            Owner.StateHasChanged();
        }
    }

    private sealed class SessionClosure
    {
        public Session Owner = null!;

        public string sessionId = null!;

        internal Task<WorkspaceSessionInfo> LoadSession()
        {
            // Each call starts a new lookup; the result is not cached here.
            return Owner.App.Sessions.GetAsync(sessionId);
        }

        internal bool IsCurrentLane(CodingLane l)
        {
            // Ordinal, case-sensitive match, unlike LaneNameClosure, which ignores case.
            return l.Name == Owner._lane;
        }
    }

    private sealed class SendClosure
    {
        public Session Owner = null!;

        public ConversationRunner runner = null!;

        public string text = null!;

        public bool leadingFile;

        public string lane = null!;

        internal async Task<bool> DetectLeadingFileAsync()
        {
            // IsLeadingFileMentionAsync is awaited only when a context checkout exists; otherwise
            // the answer is false without a call.
            bool result = Owner.HasContextCheckout;
            if (result)
            {
                result = await Owner.IsLeadingFileMentionAsync(runner, text);
            }

            // The result is also stored in leadingFile so code that reads this object later sees
            // the same answer.
            return leadingFile = result;
        }

        internal bool IsLane(CodingLane l)
        {
            return l.Name == lane;
        }
    }

    private sealed class LaneNameClosure
    {
        public string name = null!;

        internal bool Matches(CodingLane l)
        {
            // Case-insensitive, so "Fast" matches a lane named "fast".
            return string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class CommandClosure
    {
        public string command = null!;

        public Session Owner = null!;

        public string arg = null!;

        internal bool IsCommand(SlashCommand c)
        {
            return c.Name == command;
        }

        internal string FormatLane(CodingLane l)
        {
            // The current lane gets "* " and others two spaces so names line up; the current lane
            // "fast" with route R shows as "* fast (R)".
            return $"{((l.Name == Owner._lane) ? "* " : "  ")}{l.Name} ({l.Route})";
        }

        internal bool MatchesArgument(CodingLane l)
        {
            return string.Equals(l.Name, arg, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class UsageClosure
    {
        public ILlmUsageTracker tracker = null!;

        internal async Task<(LlmCostSummary Day, LlmCostSummary All)> LoadCostsAsync()
        {
            // DateTime.UtcNow.Date is midnight UTC today, so "Day" covers the current UTC day; the
            // all-time summary is fetched afterwards, not in parallel.
            LlmCostSummary day = await tracker.GetCostSummaryAsync(null, DateTime.UtcNow.Date);
            LlmCostSummary item = await tracker.GetCostSummaryAsync(null);

            return (Day: day, All: item);
        }
    }

    private sealed class ModelCompareClosure
    {
        public Session Owner = null!;

        public int generation;

        public string sessionId = null!;

        public ConversationRunner runner = null!;

        public IReadOnlyList<CodingLane> lanes = null!;

        public ModelPanelReviewService service = null!;

        public ModelCompareStart start = null!;

        public List<ModelPanelPick> models = null!;

        public ModelPanelPick judge = null!;

        internal bool IsStillCurrent()
        {
            // All four must still match; a newer attach changes _attachGeneration or _runner, so a
            // comparison that finishes late can be discarded.
            return !Owner._disposed
                && generation == Owner._attachGeneration
                && Owner.SessionId == sessionId
                && runner == Owner._runner;
        }

        internal ModelPanelPick ForRequest(ModelPanelPick p)
        {
            // Maps a pick through ModelCompareChoices.ForRequest using the lanes captured when the
            // comparison started.
            return ModelCompareChoices.ForRequest(p, lanes);
        }

        internal Task<ModelPanelReviewResult> ReviewAsync()
        {
            // Builds the request from the captured question, session, models and judge, passing
            // null for the two middle arguments.
            return service.ReviewAsync(new ModelPanelReviewRequest(start.Question, null, null, sessionId, models, judge));
        }
    }

    private sealed class LaneLookupClosure
    {
        public string name = null!;

        internal bool Matches(CodingLane l)
        {
            // Exact, case-sensitive name match.
            return l.Name == name;
        }
    }

    private sealed class CatalogClosure
    {
        public Session Owner = null!;

        public WorkspaceHost host = null!;

        public CodingLane lane = null!;

        internal bool IsCurrentLane(CodingLane l)
        {
            return l.Name == Owner._lane;
        }

        internal async Task<LlmModelCatalog> LoadCatalogAsync()
        {
            // A fresh scope per call keeps the scoped CodingModelCatalog alive only for this one
            // lookup.
            IServiceScope scope = host.Services.CreateScope();
            try
            {
                return await scope.ServiceProvider.GetRequiredService<CodingModelCatalog>().GetCatalogAsync(lane);
            }
            finally
            {
                if (scope is not null)
                {
                    scope.Dispose();
                }
            }
        }
    }

    private sealed partial class ViewClosure
    {
        /// <summary>
        /// Per-render values captured for the view; of these, the members shown here read
        /// routePickerLaneName, useGoalState and Owner.
        /// </summary>
        public string routePickerLaneName = null!;

        public ITaskPreviewService previewService = null!;

        public WorkspaceSessionInfo commandSession = null!;

        public bool useGoalState;

        public bool showActivity;

        public bool pinActivity;

        public SessionActivityView activity = null!;

        public RenderFragment activityControls = null!;

        public string proposalId = null!;

        public TaskContextSource contextSource = null!;

        public ContextInspectorSelection contextChoice = null!;

        public string routePickerModel = null!;

        public ConversationRunner routePickerRunner = null!;

        public int routePickerGeneration;

        public long routePreferenceRevision;

        public CodingLane routePickerLane = null!;

        public bool routePreferenceBusy;

        public string routeSwitchTurnId = null!;

        public ConversationRunner comparisonRunner = null!;

        public CodingRouteStatusSnapshot taskRoutes = null!;

        public WorkspaceSessionInfo railSession = null!;

        public Session Owner = null!;

        internal bool IsRoutePickerLane(CodingLane l)
        {
            return l.Name == routePickerLaneName;
        }

        internal void RenderGoalControls(RenderTreeBuilder __builder2)
        {
            // Nothing is emitted unless goal state is in use and the runner has a Goal snapshot.
            if (useGoalState)
            {
                ContinualObjectiveSnapshot goal = Owner._runner.Goal;
                if (goal is not null)
                {
                    __builder2.OpenElement(195, "div");
                    __builder2.AddAttribute(196, "class", "sess-current__controls");
                    // Pause and Resume appear only for an unfinished goal, and only one of them,
                    // chosen by whether it is running.
                    if (Owner._runner.HasUnfinishedGoal)
                    {
                        if (Owner._runner.IsGoalRunning)
                        {
                            __builder2.OpenElement(197, "button");
                            __builder2.AddAttribute(198, "type", "button");
                            __builder2.AddAttribute(199, "class", "sess-btn");
                            __builder2.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(Owner, () => Owner.RunGoalCommandAsync("pause", Array.Empty<CodingAttachment>(), null)));
                            __builder2.AddContent(201, "Pause");
                            __builder2.CloseElement();
                        }
                        else
                        {
                            __builder2.OpenElement(202, "button");
                            __builder2.AddAttribute(203, "type", "button");
                            __builder2.AddAttribute(204, "class", "sess-btn");
                            // Resume is disabled while a turn runs, in plan mode, or while
                            // destination delivery is blocked.
                            __builder2.AddAttribute(205, "disabled", Owner._runner.IsRunning || Owner._runner.PlanMode || Owner.DestinationDeliveryBlocked);
                            __builder2.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(Owner, () => Owner.RunGoalCommandAsync("resume", Array.Empty<CodingAttachment>(), null)));
                            __builder2.AddContent(207, "Resume");
                            __builder2.CloseElement();
                        }
                    }

                    __builder2.OpenElement(208, "a");
                    __builder2.AddAttribute(209, "class", "sess-btn");
                    // The two links differ only in the view query value, reports or done, for the
                    // same goal Id.
                    __builder2.AddAttribute(210, "href", $"/goals/{goal.Id:D}?view=reports");
                    __builder2.AddContent(211, "Daily reports");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(212, "\n                        ");
                    __builder2.OpenElement(213, "a");
                    __builder2.AddAttribute(214, "class", "sess-btn");
                    __builder2.AddAttribute(215, "href", $"/goals/{goal.Id:D}?view=done");
                    __builder2.AddContent(216, "What's been done");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(217, "\n                        ");
                    __builder2.OpenElement(218, "details");
                    __builder2.AddAttribute(219, "class", "sess-current__diagnostics");
                    __builder2.AddMarkupContent(220, "<summary>Work details</summary>");
                    // Cancel sits inside the collapsed Work details block and appears only while
                    // the goal is unfinished.
                    if (Owner._runner.HasUnfinishedGoal)
                    {
                        __builder2.OpenElement(221, "button");
                        __builder2.AddAttribute(222, "type", "button");
                        __builder2.AddAttribute(223, "class", "sess-btn");
                        __builder2.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(Owner, () => Owner.RunGoalCommandAsync("cancel", Array.Empty<CodingAttachment>(), null)));
                        __builder2.AddContent(225, "Cancel goal");
                        __builder2.CloseElement();
                    }

                    __builder2.OpenElement(226, "p");
                    __builder2.AddContent(227, goal.ObjectiveText);
                    __builder2.CloseElement();
                    // The first close ends the details element and the second ends the controls
                    // div opened at sequence 195.
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }
        }
    }
}
