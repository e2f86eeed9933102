using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Native;
using SydeTor.Coding.Permissions;
using SydeTor.LlmRouting.Providers;
using SydeTor.Skills.Models;

namespace SydeTor.Coding.Routing;

/// <summary>
/// Runs a coding turn on a lane: the model is called through the router with the tools the turn's
/// profile offers, every tool call it asks for passes the turn's permission policy and runs in the
/// turn's workspace, the results go back to the model, and the turn ends with the model's answer.
/// A lane that fails hands the turn to the next one when route fallback is allowed, a lane that declines
/// (harness.decline) when hand-off on refusal is; a native lane runs
/// its own agent loop.
/// </summary>
public sealed class CodingTurnOrchestrator(
    ICodingLaneSource laneSource,
    ILlmRouter router,
    IProfileResolver profiles,
    IOptions<CodingOptions> options,
    ActiveCodingWorkspaces workspaces,
    ActiveCodingPermissions permissions,
    ICurrentTurnContextAccessor turns,
    ICodingWorkspaceResolver? workspaceResolver = null,
    IPermissionBroker? permissionBroker = null,
    IAgentSessionStore? sessions = null,
    IServiceScopeFactory? scopes = null,
    IEnumerable<INativeLaneRunner>? nativeRunners = null) : ICodingTurnOrchestrator
{
    /// <summary>The kind of work the router is told a coding turn's model calls are.</summary>
    public const string FunctionType = "coding-assistant";

    /// <summary>Tools whose successful call changes the workspace.</summary>
    public static IReadOnlySet<string> MutatingToolIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "code.edit_file", "notebook.edit", "git.commit", "shell.exec", "fs.write_file", "fs.multi_edit",
    };

    /// <summary>
    /// Whether a native lane may review: a runner drives it under the configured containment, and the
    /// permission policy asks or forbids nothing, which a native CLI running its own tools cannot honour.
    /// </summary>
    public static bool CanAdmitReviewer(
        CodingLane lane, IEnumerable<INativeLaneRunner> runners, NativeAgentOptions native, CodingPermissionPolicy? policy = null) =>
        policy?.Restricts != true
        && runners.Any(r => r.Supports(lane) && r.SupportsContainment(native.DefaultContainment ?? NativeLaneContainment.None));

    private static readonly JsonSerializerOptions ToolJson = ToolUseAgentEngine.CreateToolJsonOptions();

    public IReadOnlyList<CodingLane> Lanes => laneSource.GetLanes().Lanes;

    public CodingLane? ResolveLane(string name) =>
        laneSource.GetLanes().Resolve(name);

    public async IAsyncEnumerable<TurnEvent> RunAsync(
        CodingTurnRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // "N" gives 32 hex digits without hyphens, and every event of the turn carries this id.
        var turnId = Guid.NewGuid().ToString("N");
        var clock = Stopwatch.StartNew();
        var coding = options.Value;
        // The lane set is read once per turn, and routing, hand-off and discovery all work on this
        // one snapshot.
        var set = await laneSource.GetLanesAsync(request.ConversationId, ct).ConfigureAwait(false);
        var route = Route(request, set);
        // Route gives no lane when the name resolves to none or the local-only filter drops every
        // lane. The turn then ends before any model call and saves nothing.
        if (route.Count == 0)
        {
            // A name that names no lane resolves to none: say so, rather than that no lane is configured.
            var unknown = set.Lanes.Count > 0 && request.RouteProvider is not { Length: > 0 } && request.LaneName is { Length: > 0 } name && set.Find(name) is null
                ? $"No lane is named {name}." : null;
            yield return new CodingLanesExhausted(turnId, unknown ?? "No coding lane is configured. Add a lane or a model source.", ReassessModel: false);
            yield return new TurnCompleted(turnId, Error: "no-lane", ErrorMessage: unknown ?? "No coding lane is configured.") { Duration = clock.Elapsed };
            yield break;
        }

        // The request's workspace comes first, then the conversation's, then the configured root,
        // then the process's current directory.
        var workspace = request.Workspace
            ?? (workspaceResolver is null ? null : await workspaceResolver.ResolveAsync(request.ConversationId, ct).ConfigureAwait(false))
            ?? new CodingWorkspace { RepositoryRoot = coding.RepositoryRoot ?? Directory.GetCurrentDirectory() };
        var policy = request.Permissions ?? CodingPermissionPolicy.From(CodingPermissionMode.Default, coding.Permissions);
        var profile = await profiles.ResolveAsync(request.ConversationId, null, ct).ConfigureAwait(false);
        var tools = OfferedTools(request, profile.Tools);
        // The keys are the names the model sees. Two tool ids that differ only in '.' against '_'
        // map to one key, and ToDictionary throws on that.
        var names = tools.ToDictionary(ModelToolName, StringComparer.Ordinal);
        var definitions = names.Select(pair => new ChatToolDefinition(pair.Key, pair.Value.Description, Schema(pair.Value.InputType))).ToArray();
        var context = new CurrentTurnContext
        {
            ConversationId = request.ConversationId,
            WorkspaceRoot = workspace.FullRoot,
            IsUnattended = request.UnattendedAgentTurn,
            CommunicationScopeUserInitiated = request.CommunicationScope?.Origin == AgentCommunicationScope.UserRequestedOrigin,
            ContextEngineEnabled = request.ContextEngineEnabled,
            GoalMessageGoalId = request.GoalId,
            GoalMessageLeaseToken = request.GoalLeaseToken,
        };
        var limits = request.ExecutionLimits ?? coding.ExecutionLimits;
        // A limit of zero or less falls back to the configured count.
        var maxIterations = limits.MaxIterations > 0 ? limits.MaxIterations : coding.MaxIterations;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers the whole turn across all lanes, so once it fires every remaining
        // lane's call fails at once. An infinite request timeout means the configured hard timeout
        // applies.
        deadline.CancelAfter(limits.Timeout != Timeout.InfiniteTimeSpan ? limits.Timeout : coding.HardTimeout);
        // These scopes stay open until the enumeration ends or the consumer disposes it, so a tool
        // run between yields sees this turn's workspace and policy.
        using var active = workspaces.Enter(request.ConversationId, workspace, request.PlanMode, [.. tools.Select(t => t.ToolId)], request.UnattendedAgentTurn,
            request.GoalId, request.GoalLeaseToken);
        using var permitted = permissions.Enter(request.ConversationId, policy);
        var inspector = new CodingHostToolBridgeHost(workspaces, profiles, options, turns, permissions);

        // Only the messages in added are appended later, so the loaded history is never written a
        // second time.
        var history = sessions is null ? [] : await sessions.LoadAsync(request.ConversationId, ct).ConfigureAwait(false);
        if (request.CompactWorkingContextFirst)
        {
            yield return new WorkingContextCompactionStarted(turnId, WorkingContextCompactionReason.UserRequested);
            var compacted = await CompactAsync(request.ConversationId, history, ct).ConfigureAwait(false);
            // The compaction counts as a change only when the message count differs.
            yield return new WorkingContextCompactionCompleted(turnId, WorkingContextCompactionReason.UserRequested,
                compacted.Count != history.Count, Characters(history), Characters(compacted));
            history = compacted;
        }
        var message = request.SelectionEdit?.Prompt(request.UserMessage) ?? request.UserMessage;
        // added[0] is always the user message. Each lane rewrites it with its own injections, so
        // one lane's blocks never stack onto the next lane's.
        var added = new List<ChatMessage> { ChatMessage.Text(ChatRole.User, message) };
        var toolCalls = 0;
        long tokens = 0;
        var changed = false;
        var discovered = false;
        string? declined = null;
        for (var attempt = 0; attempt < route.Count; attempt++)
        {
            var lane = route[attempt];
            // declined still holds the previous lane's reason here; it is cleared just below.
            if (attempt > 0)
                yield return new CodingLaneHandOff(turnId, route[attempt - 1], lane, declined is null ? "The previous lane failed." : "The previous lane declined: " + declined);
            declined = null;
            added[0] = ChatMessage.Text(ChatRole.User, await InjectAsync(lane.IsNative ? coding.NativeLaneInjectorNames : coding.AdditionalInjectorNames,
                request, message, context, ct).ConfigureAwait(false));
            yield return new CodingLaneSelected(turnId, lane, attempt + 1);
            yield return new TurnStarted(turnId, lane.Provider, lane.Model);
            if (lane.IsNative)
            {
                // The first runner that supports the lane takes it.
                var runner = nativeRunners?.FirstOrDefault(r => r.Supports(lane));
                if (runner is null)
                {
                    yield return new CodingLaneSkipped(turnId, lane, "No native runner supports this lane.");
                    // A lane with no runner is skipped without any call, and the route moves on.
                    continue;
                }
                TurnCompleted? ended = null;
                await foreach (var native in runner.RunAsync(new NativeLaneTurn
                {
                    TurnId = turnId,
                    ConversationId = request.ConversationId,
                    Lane = lane,
                    RepositoryRoot = workspace.FullRoot,
                    Messages = [.. history, .. added],
                    NewMessageCount = added.Count,
                    Attachments = request.Attachments,
                    ExternalCancellation = ct,
                }, deadline.Token).ConfigureAwait(false))
                {
                    // Only a successful local write or process run marks the workspace as changed.
                    changed |= native is ToolCallCompleted { IsError: false, SideEffect: ToolSideEffect.LocalWrite or ToolSideEffect.ProcessExec };
                    // The last TurnCompleted the runner yields decides whether a verdict follows.
                    ended = native as TurnCompleted ?? ended;
                    yield return native;
                }
                // The verdict follows the native agent's answer, as it follows a model's below.
                if (ended is { Error: null, Aborted: false })
                    yield return new CodingAcceptanceEvaluated(turnId, await VerdictAsync(changed, request.ConversationId, workspace, ct).ConfigureAwait(false));
                // A native lane always ends the turn, whatever its outcome. Its failure does not
                // hand off.
                yield break;
            }

            Exception? failure = null;
            for (var iteration = 0; ; iteration++)
            {
                // This is checked before each call, and the count restarts for each lane. With a
                // limit of 3, the calls at iterations 0, 1 and 2 run and the fourth stops the
                // turn.
                if (iteration >= maxIterations)
                {
                    yield return new CodingTurnLimitReached(turnId, $"The turn reached its limit of {maxIterations} model calls.");
                    yield return new TurnCompleted(turnId, Error: "limit", ErrorMessage: "The turn stopped at its model-call limit.") { Duration = clock.Elapsed };
                    yield break;
                }
                ChatToolUseResponse? response = null;
                try
                {
                    // When the caller cancels, the exception leaves the turn. A deadline or
                    // provider failure is kept in failure and hands the turn on.
                    response = await router.ChatWithToolsAsync(FunctionType, new ChatToolUseRequest
                    {
                        Options = new LlmRouterOptions
                        {
                            SourceType = request.CommunicationScope?.Authority,
                            OverrideProvider = lane.Provider,
                            OverrideModel = string.IsNullOrWhiteSpace(lane.Model) ? null : lane.Model,
                            OverrideProvenance = request.LaneName is null ? LlmOverrideProvenance.Automatic : LlmOverrideProvenance.User,
                            Interactivity = request.UnattendedAgentTurn ? LlmInteractivity.Background : LlmInteractivity.Interactive,
                        },
                        SystemPrompt = profile.Profile.SystemPrompt,
                        Messages = [.. history, .. added],
                        Tools = definitions,
                        DisableToolCalls = request.HostToolsWithheld,
                    }, deadline.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (!ct.IsCancellationRequested)
                {
                    failure = exception;
                }
                // A call may return after the caller cancelled. The turn then ends as aborted
                // instead of going on.
                if (ct.IsCancellationRequested)
                {
                    yield return new TurnCompleted(turnId, Aborted: true) { Duration = clock.Elapsed };
                    yield break;
                }
                // No response means the call failed, so the loop leaves for the fallback below.
                if (response is null) break;

                // tokens is never reset, so the token limit counts every lane the turn used.
                tokens += response.InputTokens + response.OutputTokens;
                yield return new TurnUsageReported(turnId, lane.Provider, response.Model.Length > 0 ? response.Model : lane.Model,
                    response.InputTokens, response.OutputTokens);
                if (!string.IsNullOrEmpty(response.Reasoning)) yield return new ReasoningChunk(turnId, response.Reasoning);
                if (!string.IsNullOrEmpty(response.Text)) yield return new TextChunk(turnId, response.Text);
                // The assistant message goes in before the tool results, which refer to its call
                // ids.
                added.Add(response.ToMessage());
                // With host tools withheld, any tool calls the model still asks for are ignored
                // and its text is the answer.
                if (response.ToolCalls.Count == 0 || request.HostToolsWithheld)
                {
                    await SaveAsync(request.ConversationId, added).ConfigureAwait(false);
                    if (request.RequireWorkspaceChange && !changed)
                        yield return new CodingLaneNotice(turnId, lane.Name, "The request asked for a change, but no file was changed.", null);
                    yield return new TurnCompleted(turnId) { FinalText = response.Text, Duration = clock.Elapsed };
                    // The verdict follows the answer it judges.
                    yield return new CodingAcceptanceEvaluated(turnId, await VerdictAsync(changed, request.ConversationId, workspace, ct).ConfigureAwait(false));
                    yield break;
                }

                var results = new List<ChatContentPart>();
                foreach (var call in response.ToolCalls)
                {
                    var started = Stopwatch.StartNew();
                    names.TryGetValue(call.Name, out var tool);
                    yield return new ToolCallStarted(turnId, call.Id, tool?.ToolId ?? call.Name, call.Input) { SideEffect = tool?.SideEffect };
                    // toolCalls counts across lanes, and only while a limit is set. With a limit
                    // of 5, the sixth call and every later one get an error result instead of
                    // running, and the model still sees them.
                    var (text, isError) = limits.MaxToolCalls > 0 && ++toolCalls > limits.MaxToolCalls
                        ? ($"The turn reached its limit of {limits.MaxToolCalls} tool calls.", true)
                        : tool is null
                            ? ($"No tool named {call.Name} is offered in this turn.", true)
                            : await RunToolAsync(tool, call.Input, context, inspector, deadline.Token).ConfigureAwait(false);
                    // Only a successful call of a tool in MutatingToolIds counts as a change.
                    changed |= !isError && tool is not null && MutatingToolIds.Contains(tool.ToolId);
                    // A decline with no reason leaves declined null, so it counts as no refusal.
                    if (!isError && tool?.ToolId == "harness.decline") declined = call.Input["reason"]?.ToString();
                    yield return new ToolCallCompleted(turnId, call.Id, tool?.ToolId ?? call.Name, text, isError, started.Elapsed) { SideEffect = tool?.SideEffect };
                    results.Add(new ToolResultPart(call.Id, text, isError));
                }
                added.Add(new ChatMessage(ChatRole.Tool, results));
                // A refusal hands the request, as the person sent it, to the lane preferred on decline, unless the turn stops at refusals.
                if (declined is not null && !request.StopOnRefusal && (request.AllowHandOff ?? set.HandOffOnRefusal) && attempt + 1 < set.MaxLanesPerRequest
                    && CodingRoutingPolicy.HandOffCandidates(set.Lanes, route.GetRange(0, attempt + 1), LaneOutcomeKind.Refused)
                        .FirstOrDefault(l => !request.LocalInferenceOnly || l.ModelLocation == CodingModelLocation.ThisComputer) is { } next)
                {
                    // The chosen lane moves to run next. Removing it first keeps it from running
                    // twice when it was already later in the route.
                    route.RemoveAll(l => l.Name.Equals(next.Name, StringComparison.OrdinalIgnoreCase));
                    route.Insert(attempt + 1, next);
                    // The next lane gets only the user message, not this lane's answer and tool
                    // results, and nothing of this lane is saved.
                    added.RemoveRange(1, added.Count - 1);
                    // failure is null here, but the inserted lane keeps attempt + 1 below
                    // route.Count, so the outer loop continues.
                    break;
                }
                // A refusal that is not handed off must not label a later hand-off as a decline.
                declined = null;
                // This is checked after the tool results, so one call can carry the total past the
                // limit. The messages so far are saved before stopping.
                if (limits.MaxCumulativeTokens > 0 && tokens > limits.MaxCumulativeTokens)
                {
                    await SaveAsync(request.ConversationId, added).ConfigureAwait(false);
                    yield return new CodingTurnLimitReached(turnId, $"The turn used more than {limits.MaxCumulativeTokens} tokens.");
                    yield return new TurnCompleted(turnId, Error: "limit", ErrorMessage: "The turn stopped at its token limit.") { Duration = clock.Elapsed };
                    yield break;
                }
            }

            // The lane failed before answering; the next lane in the route (if any) takes the turn,
            // and once the route is spent the fallback discovery may add lanes, once.
            if (attempt + 1 == route.Count && !discovered && HandsOff(request, set))
            {
                discovered = true;
                // Discovered lanes already in the route, or off this computer in a local-only
                // turn, are dropped, and the total stays within MaxLanesPerRequest. With a limit
                // of 4 and 3 lanes in the route, at most one is added.
                route.AddRange((await DiscoverAsync(set, route, request, ct).ConfigureAwait(false))
                    .Where(lane => !route.Any(r => r.Name.Equals(lane.Name, StringComparison.OrdinalIgnoreCase))
                        && (!request.LocalInferenceOnly || lane.ModelLocation == CodingModelLocation.ThisComputer))
                    .Take(Math.Max(0, set.MaxLanesPerRequest - route.Count)));
            }
            if (attempt + 1 < route.Count) continue;
            // The failed lane's messages are saved; they hold at least the user message.
            await SaveAsync(request.ConversationId, added).ConfigureAwait(false);
            yield return new TurnErrored(turnId, failure!.Message);
            yield return new TurnCompleted(turnId,
                Error: "provider-error",
                ErrorMessage: failure?.Message,
                Category: (failure as LlmProviderException)?.Category ?? LlmFailureCategory.Unknown)
            { Duration = clock.Elapsed };
            yield break;
        }

        // This is reached only when the last lane was a native one that no runner supports. Every
        // other lane ends the turn or continues the loop.
        yield return new CodingLanesExhausted(turnId, "No lane could take the turn.", HandsOff(request, set));
        yield return new TurnCompleted(turnId, Error: "lanes-exhausted", ErrorMessage: "No lane could take the turn.") { Duration = clock.Elapsed };
    }

    /// <summary>
    /// The lanes the turn may use, in order: the fixed route or the requested (else default) lane,
    /// then, unless route fallback is off or hand-off is not allowed, the hand-off candidates (those on this
    /// computer first when the request prefers local fallbacks), up to the
    /// lanes' per-request limit.
    /// A local-only turn keeps the lanes that run on this computer.
    /// </summary>
    private static List<CodingLane> Route(CodingTurnRequest request, CodingLaneSet set)
    {
        // A fixed route builds its lane on the spot. An empty model leaves the choice to the
        // router, since OverrideModel is null for it.
        var start = request.RouteProvider is { Length: > 0 } provider
            ? new CodingLane(request.LaneName ?? provider, provider, request.RouteModel ?? "")
            : set.Resolve(request.LaneName);
        if (start is null) return [];
        // The override changes only the first lane, not the hand-off candidates.
        if (!string.IsNullOrWhiteSpace(request.ModelOverride)) start = start with { Model = request.ModelOverride };
        var route = new List<CodingLane> { start };
        if (HandsOff(request, set))
            route.AddRange(CodingRoutingPolicy.HandOffCandidates(set.Lanes, route, LaneOutcomeKind.Failed)
                .OrderBy(lane => request.PreferLocalFallbacks && lane.ModelLocation != CodingModelLocation.ThisComputer));
        // The local-only filter runs after the start lane is chosen, so it can drop that lane too
        // and leave the route empty.
        return [.. route
            .Where(lane => !request.LocalInferenceOnly || lane.ModelLocation == CodingModelLocation.ThisComputer)
            .Take(Math.Max(1, set.MaxLanesPerRequest))];
    }

    /// <summary>
    /// Fallback after a failure also hangs on the refusal setting. With AllowHandOff null, the lane
    /// set decides.
    /// </summary>
    private static bool HandsOff(CodingTurnRequest request, CodingLaneSet set) =>
        !request.DisableRouteFallback && (request.AllowHandOff ?? set.HandOffOnRefusal);

    /// <summary>Lanes the host's fallback discovery (scoped) finds after the route failed; none when it registers none.</summary>
    private async Task<IReadOnlyList<CodingLane>> DiscoverAsync(CodingLaneSet set, IReadOnlyList<CodingLane> tried, CodingTurnRequest request, CancellationToken ct)
    {
        if (scopes is null) return [];
        await using var scope = scopes.CreateAsyncScope();
        // Without a registered discovery, the route stays as it is.
        return scope.ServiceProvider.GetService<ICodingFallbackDiscovery>() is { } discovery
            ? (await discovery.DiscoverAsync(set.Lanes, tried,
                new CodingFallbackContext(request.ConversationId, request.UserMessage, LaneOutcomeKind.Failed), ct).ConfigureAwait(false)).Lanes
            : [];
    }

    /// <summary>The profile's tools this turn offers: none when host tools are withheld, the agent's allowed ones when it names them, read-only ones in a planning turn.</summary>
    private static List<ToolDescriptor> OfferedTools(CodingTurnRequest request, IReadOnlyList<ToolDescriptor> tools)
    {
        if (request.HostToolsWithheld) return [];
        // null means the agent names no tools, so every profile tool passes this test.
        var allowed = CodingAgentTools.FromMetadata(request.Metadata);
        return [.. tools.Where(tool =>
            (allowed is null || CodingAgentTools.Admits(allowed, tool.ToolId))
            && (!request.PlanMode || tool.ResolveSideEffect is null && tool.SideEffect is ToolSideEffect.None or ToolSideEffect.ReadOnly or ToolSideEffect.Read))];
    }

    /// <summary>Runs one call: input read into the tool's type, the permission check (asking the person when it must), then the tool in the turn's context.</summary>
    private async Task<(string Text, bool IsError)> RunToolAsync(
        ToolDescriptor tool, JsonObject input, CurrentTurnContext context, CodingHostToolBridgeHost inspector, CancellationToken ct)
    {
        object parsed;
        try
        {
            // A JSON null deserializes to null and is reported as invalid input, like any parse
            // error.
            parsed = input.Deserialize(tool.InputType, ToolJson) ?? throw new JsonException("The input is empty.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
        {
            return ($"The input for {tool.ToolId} is not valid: {exception.Message}", true);
        }

        // The effect comes from the parsed input, so the permission check sees what this call
        // would do.
        var effect = tool.EffectiveSideEffect(parsed);
        var decision = await inspector.InspectAsync(new ToolInvocationRequest(tool.ToolId, effect, parsed, context.ConversationId), ct).ConfigureAwait(false);
        if (!decision.Allowed)
            return (decision.BlockReason ?? $"{tool.ToolId} is not allowed in this turn.", true);
        if (decision.RequiresApproval)
        {
            // An unattended turn never waits for consent; the call fails with the block reason.
            if (permissionBroker is null || context.IsUnattended)
                return ($"{decision.BlockReason} Nobody can approve it in this turn.", true);
            var consent = await permissionBroker.RequestAsync(new PermissionConsentRequest
            {
                SkillId = "coding",
                SkillName = "Coding",
                FunctionName = tool.ToolId,
                MissingPermissions = [new SkillPermission { PermissionId = tool.ToolId, Name = effect.ToString(), Description = tool.Description }],
                SessionId = context.ConversationId,
            }, ct).ConfigureAwait(false);
            if (!consent.Approved)
                return ($"The person did not allow {tool.ToolId}.", true);
        }

        // Current is set only while the tool runs and is restored in finally, so a nested call
        // puts back the outer context.
        var previous = turns.Current;
        turns.Current = context;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The tool's own timeout runs under the turn deadline, and whichever fires first
            // cancels the call.
            if (tool.Timeout is { } limit) timeout.CancelAfter(limit);
            var output = await tool.Invoke(parsed, timeout.Token).ConfigureAwait(false);
            // A string result passes through as is; anything else becomes JSON of the tool's
            // output type.
            return (output as string ?? JsonSerializer.Serialize(output, tool.OutputType, ToolJson), false);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            return (exception.Message, true);
        }
        finally
        {
            turns.Current = previous;
        }
    }

    /// <summary>The turn's verdict: the repository's acceptance checks on the changed workspace, through the verifier the host registers (scoped).</summary>
    private async Task<CodingAcceptanceResult> VerdictAsync(bool changed, string conversationId, CodingWorkspace workspace, CancellationToken ct)
    {
        if (!changed) return CodingAcceptanceResult.Unverified("No file changed, so there was nothing to check.");
        // await using on null does nothing, so with no scope factory the result is the unverified
        // one below.
        await using var scope = scopes?.CreateAsyncScope();
        return scope?.ServiceProvider.GetService<ICodingAcceptanceVerifier>() is { } verifier
            ? await verifier.VerifyAsync(new CodingAcceptanceContext { ConversationId = conversationId, Workspace = workspace }, ct).ConfigureAwait(false)
            : CodingAcceptanceResult.Unverified("No acceptance checks are registered.");
    }

    /// <summary>
    /// The message with what each named context injector (the host's keyed <see cref="IContextInjector"/>, scoped, run
    /// in the turn's context) adds for the turn, each in a block tagged with its name; unchanged when they add nothing.
    /// </summary>
    private async Task<string> InjectAsync(IEnumerable<string> names, CodingTurnRequest request, string message, CurrentTurnContext context, CancellationToken ct)
    {
        if (scopes is null) return message;
        await using var scope = scopes.CreateAsyncScope();
        // Injectors see the authenticated original message when the request has one.
        var injection = new ContextInjectionRequest(request.ConversationId, request.AuthenticatedOriginalUserMessage ?? request.UserMessage);
        var previous = turns.Current;
        turns.Current = context;
        try
        {
            foreach (var name in names)
            {
                // A name with no keyed injector, or an empty result, adds nothing. The blocks
                // follow the order of names.
                if (scope.ServiceProvider.GetKeyedService<IContextInjector>(name) is { } injector
                    && await injector.InjectAsync(injection, ct).ConfigureAwait(false) is { Length: > 0 } text)
                    message += $"\n\n<context source=\"{name}\">\n{text.Trim()}\n</context>";
            }
            return message;
        }
        finally
        {
            turns.Current = previous;
        }
    }

    /// <summary>The history as the host's summarizer (scoped) condenses it, saved as the conversation's transcript when it changed; unchanged when it registers none.</summary>
    private async Task<List<ChatMessage>> CompactAsync(string conversationId, List<ChatMessage> history, CancellationToken ct)
    {
        if (scopes is null) return history;
        await using var scope = scopes.CreateAsyncScope();
        if (scope.ServiceProvider.GetService<IWorkingContextSummarizer>() is not { } summarizer) return history;
        var compacted = (await summarizer.SummarizeAsync(history, ct).ConfigureAwait(false)).ToList();
        // An equal count counts as unchanged and is not saved, even if the summarizer rewrote
        // messages.
        if (compacted.Count == history.Count || sessions is null) return compacted;
        // The transcript is replaced, not merged: it is cleared first, then written with the
        // compacted messages.
        await sessions.ClearAsync(conversationId).ConfigureAwait(false);
        await sessions.AppendRangeAsync(conversationId, compacted, ct).ConfigureAwait(false);
        return compacted;
    }

    /// <summary>
    /// The size is the length of the serialized JSON, summed as long.
    /// </summary>
    private static long Characters(IEnumerable<ChatMessage> messages) => messages.Sum(m => (long)ChatTranscriptJson.Serialize(m.Parts).Length);

    /// <summary>
    /// Saving ignores the turn's token, so a save once begun is not cut short. Without a session
    /// store, nothing is saved.
    /// </summary>
    private Task SaveAsync(string conversationId, IReadOnlyList<ChatMessage> messages) =>
        sessions?.AppendRangeAsync(conversationId, messages, CancellationToken.None) ?? Task.CompletedTask;

    /// <summary>The name a model sees for a tool: providers take letters, digits, '_' and '-' only.</summary>
    private static string ModelToolName(ToolDescriptor tool) => tool.ToolId.Replace('.', '_');

    /// <summary>
    /// A schema that is not a JSON object is replaced with a bare object schema.
    /// </summary>
    private static JsonObject Schema(Type type) =>
        ToolJson.GetJsonSchemaAsNode(type) as JsonObject ?? new JsonObject { ["type"] = "object" };
}
