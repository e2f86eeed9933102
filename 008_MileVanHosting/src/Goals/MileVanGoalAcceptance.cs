/*
 * Decides whether a continual objective may be treated as finished, returning early verdicts
 * before any model judge runs. One DI scope and one task model budget scope, keyed by
 * conversation, wrap each evaluation. The checks run in a fixed order: local-only inference, route
 * restrictions that pin provider and model, unfinished goal-owned child agents, and then, for
 * "lanverel-code" goals without a Mission only, email waits, pending mailbox messages and
 * instruction sources. Goals with several instruction sources go to an instruction-aware judge,
 * and its Complete verdict stands only if the mailbox records the acceptance.
 */
using SydeTor.Agent.Continual;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Abstractions.Budgets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
namespace MileVan.Hosting.Goals;
/// <summary>
/// Composes host-owned completion evidence with SydeTor's generic contract
/// judge. Continuity never exempts a goal from the user's requested outcome.
/// </summary>
internal sealed class MileVanGoalAcceptance(
    IServiceScopeFactory scopes) : IContinualObjectiveAcceptanceService
{
    public async Task<ContinualAcceptanceVerdict> EvaluateAsync(
        ContinualAcceptanceRequest request,
        CancellationToken ct = default)
    {
        // Every service used below comes from this scope, so it is disposed on each return path,
        // including the early verdicts.
        await using var scope = scopes.CreateAsyncScope();
        // Entered before any judge is built, so it spans all model calls below. The store may be
        // null if it is not registered, and the conversation id is null when there is no
        // Objective.
        using var budgetScope = TaskModelBudgetScope.Enter(
            scope.ServiceProvider.GetService<ITaskModelBudgetStore>(),
            request.Objective?.ConversationId);
        // Verification of a local- or self-hosted-only goal must not use a more
        // capable hosted account merely because it is available in this install.
        if (LocalInferenceTaskScope.Required ||
            request.Objective is { } localOnlyCandidate &&
                CodingGoalPayload.Read(localOnlyCandidate).LocalInferenceOnly ||
            request.Objective is { } grouped &&
                scope.ServiceProvider.GetService<WorkspaceSessionCatalog>() is { } grouping &&
                await grouping.RequiresLocalInferenceAsync(grouped.ConversationId, ct)
                    .ConfigureAwait(false))
        {
            // Any of three conditions leads here: the ambient local-inference scope, the goal
            // payload flag, or the workspace catalog. Because of short-circuiting, the catalog is
            // only awaited when the first two are false.
            return new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.EvaluationUnavailable,
                "The goal result is saved. Its verification model has no verified local inference destination.")
            {
                EvaluationUnavailable = true
            };
        }
        // A native lane's provider (CodexNative) reaches the router under the router's name for it (CodexCli).
        request = request with { Provider = MileVan.Hosting.Actions.MileVanActionLlmCallback.NormalizeRouterProvider(request.Provider) };
        // The request is reassigned inside the loop, so each restrictor sees the route left by the
        // one before it. When several return a restriction, the last one wins.
        foreach (var restrictor in scope.ServiceProvider.GetServices<ICodingGoalRouteRestriction>())
        {
            var restriction = await restrictor.ResolveAsync(new CodingTurnRequest
            {
                ConversationId = request.Objective?.ConversationId ?? "",
                UserMessage = request.ObjectiveText,
                GoalId = request.ObjectiveId,
                RouteProvider = request.Provider,
                RouteModel = request.Model
            }, ct).ConfigureAwait(false);
            // A null restriction leaves the route as it is. A non-null one pins the exact provider
            // and model and carries its provenance and invocation-budget choice into the judge.
            if (restriction is not null)
                request = request with
                {
                    Provider = restriction.Provider,
                    Model = restriction.Model,
                    RequireExactRoute = true,
                    ExactRouteProvenance = restriction.AcceptanceProvenance,
                    UseProviderInvocationBudget = restriction.UseProviderInvocationBudget
                };
        }
        // A successful audit must not retire a live goal-owned worker while it
        // is still progressing or its harness result has not been adopted.
        if (request.Objective is { } guarded &&
            scope.ServiceProvider.GetService<MileVan.Hosting.Agents.MileVanAgentHost>()
                is { Team: { } team } &&
            team.Children(guarded.ConversationId, true).Any(child =>
                !child.Independent &&
                (team.IsActive(child.Id) ||
                    (!child.ResultDelivered &&
                        child.State != SydeTor.Coding.Agents.AgentState.Failed))))
        {
            // A child blocks completion if it is not Independent and is either still active or has
            // an undelivered result without having Failed. A failed child that delivered nothing
            // does not block.
            return new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.NeedsMore,
                "Task agent results still need review. Wait for running agents, collect their results with agents.wait, and verify their work before completing the goal.");
        }
        // Only "lanverel-code" goals without a Mission go on to the email and mailbox checks.
        // Every other objective, including one with no Objective, goes straight to the generic
        // judge.
        if (request.Objective is not { PartitionKey: "lanverel-code", Mission: null } lanverelGoal)
        {
            // A new generic service is built for each call, using the router from this scope.
            return await new ContinualObjectiveAcceptanceService(
                scope.ServiceProvider.GetRequiredService<ILlmRouter>()).EvaluateAsync(request, ct).ConfigureAwait(false);
        }
        // Only waits whose owner matches the store's current email owner profile and whose intent
        // matches this goal count. Waits armed for another profile or intent are ignored.
        var armedEmailWaits = CodingGoalPayload.Read(lanverelGoal)
            .EmailWaits.Where(w => w.OwnerProfileIdentity == scope.ServiceProvider
                .GetRequiredService<FileCodingGoalStore>().EmailOwnerProfileIdentity &&
                w.Intent == CodingGoalEmailWait.IntentFor(lanverelGoal)).ToArray();
        // Blocks if any counted wait has a notice, or if it is still "Armed" and set to suspend
        // when idle.
        if (armedEmailWaits.Any(CodingGoalEmailWait.HasNotice) ||
            armedEmailWaits.Any(w => w.State == "Armed" && w.SuspendWhenIdle))
        {
            return new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.NeedsMore,
                "Durable email dependencies are host-owned evidence, not new user authority. Use goal_email.status to read pending notifications, fetch the exact source references through the selected Lanverel account, and use goal_email.acknowledge after incorporating the notice. Distinguish a verification code, rejection, request for details and ordinary reply. Keep codes/links out of status and saved notes. Preserve completed actions; never repeat an uncertain signup/submission. Expiry proves only the saved wait window ended, not server absence. Pause/cancel or a newer objective invalidates an older wakeup.");
        }
        var mailbox = scope.ServiceProvider.GetRequiredService<FileGoalMailbox>();
        // Unread user messages are checked before the snapshot is taken, so they block completion
        // without any model call.
        if (await mailbox.HasPendingAsync(lanverelGoal.Id, ct).ConfigureAwait(false))
            return new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.NeedsMore,
                "Read and reply to the goal's saved user messages at the next natural stopping point before completing the goal. Continue the existing work without replaying actions.");
        // This snapshot is the exact input the judge sees and later the basis for recording
        // acceptance.
        var instructionSnapshot = await mailbox.GetInstructionSnapshotAsync(lanverelGoal.Id, ct)
            .ConfigureAwait(false);
        // An objective with no more than one instruction source uses the
        // generic audit.
        if (instructionSnapshot.Sources.Count <= 1)
        {
            // Zero or one source means there is no instruction set to reconcile, so the generic
            // audit is enough.
            return await new ContinualObjectiveAcceptanceService(
                scope.ServiceProvider.GetRequiredService<ILlmRouter>()).EvaluateAsync(request, ct).ConfigureAwait(false);
        }
        var verdict = await new GoalInstructionAcceptance(
            scope.ServiceProvider.GetRequiredService<ILlmRouter>())
            .EvaluateAsync(request, instructionSnapshot, ct).ConfigureAwait(false);
        // A non-Complete verdict is returned as is, and nothing is recorded.
        if (verdict.Outcome != ContinualAcceptanceOutcome.Complete)
            return verdict;
        // Binds the acceptance to the snapshot, the lease token (empty when there is none), a
        // digest of the goal's completion evidence and a digest of the final output.
        var recorded = await mailbox.TryRecordAcceptanceAsync(
            instructionSnapshot,
            lanverelGoal.LeaseToken ?? "",
            FileGoalMailbox.AcceptanceEvidenceDigest(lanverelGoal),
            ContinualDeliveryEvidence.OutputDigest(request.FinalOutput), ct).ConfigureAwait(false);
        if (!recorded)
        {
            // Recording failed, so the Complete verdict is withheld. The result stays saved, and
            // the next audit sees the current input.
            return new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.EvaluationUnavailable,
                "Goal instructions or completion evidence changed during verification. Retain the existing result and audit the current input without replaying actions.")
            {
                EvaluationUnavailable = true
            };
        }
        // Only reached when the judge said Complete and the mailbox recorded it.
        return verdict;
    }
}
