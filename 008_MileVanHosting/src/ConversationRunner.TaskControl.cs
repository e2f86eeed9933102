using System.Globalization;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.Budgets;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Routing;
using SydeTor.Coding.TaskControl;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner
{
    /// <summary>
    /// Runs a selection edit's turn: the prepared request goes to the orchestrator as it is, apart from the
    /// transcript and the saved job, and the routes it takes are kept on the edit activity. Returns how the
    /// turn ended (a failure or a stop as a completed turn with its error), the answer it gave, and the route
    /// it was last selected on; the edit activity and the running state end with it.
    /// </summary>
    private async Task<(TurnCompleted Completed, string Text, AgentModelRoute? Route)> RunTurnAsync(
        string runId, CodingTurnRequest request, CancellationToken ct, CancellationToken stop)
    {
        TurnCompleted? completed = null;
        var text = new StringBuilder();
        AgentModelRoute? route = null;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stop);
            using var owner = BindTaskOwner();
            var orchestrator = _services.GetRequiredService<ICodingTurnOrchestrator>();
            await foreach (var turnEvent in orchestrator.RunAsync(request, linked.Token).ConfigureAwait(false))
            {
                lock (_gate)
                {
                    // An expired or replaced edit stops taking the turn's events.
                    if (_editActivity is not { } edit || edit.Id != runId) break;
                    _editActivity = turnEvent switch
                    {
                        CodingLaneSelected selected => edit with
                        {
                            ExecutionId = selected.TurnId,
                            Routes = [.. edit.Routes, new AgentModelRoute(selected.Lane.Name, selected.Lane.Provider,
                                selected.Lane.Model, selected.Lane.ModelLocation, DateTime.UtcNow, "Selected for a turn")],
                        },
                        TurnUsageReported usage => edit with
                        {
                            Reported = new AgentModelRoute(edit.Selected?.Lane, usage.Provider, usage.Model,
                                edit.Selected?.Location ?? default, DateTime.UtcNow, "Reported by the provider"),
                            ReportedTokens = (edit.ReportedTokens ?? 0) + usage.InputTokens + usage.OutputTokens,
                        },
                        _ => edit,
                    };
                    route = _editActivity.Selected;
                }
                if (turnEvent is TextChunk chunk) text.Append(chunk.Delta);
                if (turnEvent is TurnCompleted done) completed = done;
                Changed?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
            completed = new TurnCompleted(runId, Aborted: true);
        }
        catch (Exception exception)
        {
            completed = new TurnCompleted(runId, Error: "failed", ErrorMessage: exception.Message);
        }
        finally
        {
            lock (_gate)
            {
                if (_editActivity?.Id == runId) _editActivity = null;
                _running = false;
            }
            Changed?.Invoke();
        }
        completed ??= new TurnCompleted(runId, Aborted: true);
        return (completed, completed.FinalText ?? text.ToString(), route);
    }

    internal sealed partial class OwnedTaskControl
    {
        /// <summary>
        /// Stops the endpoint while the runner closes: it closes as <see cref="CloseAsync"/> does and waits for
        /// its pending receipts, then fails when a receipt is still only claimed, which recovery settles when
        /// the task is opened again.
        /// </summary>
        public async Task StopAndDrainAsync()
        {
            await CloseAsync().ConfigureAwait(false);
            if (_journal.Read().Items.Any(i => i.Receipt.State == "Claimed"))
                throw new TaskRecoveryRequiredException("A task command was still being admitted when the task closed.");
        }

        /// <summary>
        /// The route an inline completion runs on, read when it starts: the task's starting lane with its
        /// model, and the fallback lane when hand-off is on and a fallback is configured.
        /// </summary>
        async Task<InlineGenerationPlan> InlinePlanAsync(InlineRequest request, CancellationToken ct)
        {
            if (request.Document.SelectionText.Length == 0)
                throw new ArgumentException("There is no text at the cursor to complete.");
            var task = await SessionAsync(ct).ConfigureAwait(false);
            var prefs = _preferences.ReadForTaskControl();
            var (lane, model) = Starting(task);
            var status = _runner.ReadRouteStatus(lane, model, prefs.HandOffOnRefusal);
            if (status.StartingLane is not { } start || status.StartingModel is not { } chosen)
                throw new TaskControlConflictException("Choose a model for this task.");
            return new InlineGenerationPlan(start with { Model = chosen },
                prefs.HandOffOnRefusal && status.Fallback.State == CodingRefusalFallbackState.Configured ? status.Fallback.Lane : null,
                task.LocalInferenceOnly, task.StartingPreferenceRevision, task.DestinationRevision, prefs.HandOffOnRefusal);
        }

        /// <summary>
        /// Makes a finished edit turn the proposal: its answer as Ready, or Failed with the reason. A proposal
        /// that expired or was replaced meanwhile is left as it is.
        /// </summary>
        void Complete(string runId, (TurnCompleted Completed, string Text, AgentModelRoute? Route) outcome)
        {
            var (done, text, route) = outcome;
            lock (_runner._gate)
            {
                if (_editResult?.RunId != runId) return;
                _editResult = done is { Aborted: false, Error: null } && text.Trim().Length > 0
                    ? new(runId, "Ready", "The edit proposal is ready.", text, route?.Lane, route?.Provider, route?.Model, _editLocalOnly)
                    : new(runId, "Failed", done.Aborted ? "The edit was stopped." : done.ErrorMessage ?? "The model gave no replacement.",
                        null, route?.Lane, route?.Provider, route?.Model, _editLocalOnly);
            }
        }

        /// <summary>
        /// Claims the command in the journal (Claimed, at the next revision, under the run it starts or
        /// addresses), then carries it out and journals the outcome. A stop or an edit cancel comes without
        /// <paramref name="prefs"/>; budget commands need the <paramref name="budget"/> a version 2 command
        /// reads. A refusal or conflict after the claim is journaled as Rejected; any other failure leaves the
        /// claim for recovery to settle against the saved job.
        /// </summary>
        Task<TaskControlReceipt> Admit(TaskControlCommand command, WorkspaceSessionInfo task, AppPreferences? prefs,
            string fingerprint, CancellationToken ct, TaskModelBudgetView? budget)
        {
            using var owner = _runner.BindTaskOwner();
            TaskControlReceipt claim;
            lock (_runner._gate)
            {
                if (_closed || _runner._disposed) throw new TaskControlConflictException("This task owner has closed.");
                // An owner held for recovery still takes a stop or a cancel, nothing else.
                if (_recoveryHold is not null && command.Operation is not ("stop" or "editorEdit.cancel"))
                    throw new TaskControlConflictException(_recoveryHold);
                var runId = command.Operation switch
                {
                    "send" or "plan.approve" or "editorEdit.request" => Guid.NewGuid().ToString("N"),
                    "stop" or "route.switchActive" => _runner.ControlledActiveRunId ?? "",
                    "editorEdit.cancel" => _editResult?.RunId ?? "",
                    _ => "",
                };
                var journal = _journal.Read();
                claim = new TaskControlReceipt(command.OperationId, command.Operation, journal.Revision + 1, runId,
                    "Claimed", "The command was received.");
                _journal.Save(journal, new(claim, fingerprint));
            }
            try
            {
                return Carry(command, task, prefs, fingerprint, budget, claim, ct);
            }
            catch (Exception exception) when (exception is TaskControlConflictException or ArgumentException
                or InvalidOperationException and not TaskRecoveryRequiredException)
            {
                return Done(claim, fingerprint, "Rejected", exception.Message);
            }
        }

        Task<TaskControlReceipt> Done(TaskControlReceipt claim, string fingerprint, string state, string detail) =>
            Task.FromResult(Finish(claim, fingerprint, state, detail));

        /// <summary>Carries out one claimed command; see <see cref="Admit"/>.</summary>
        Task<TaskControlReceipt> Carry(TaskControlCommand command, WorkspaceSessionInfo task, AppPreferences? prefs,
            string fingerprint, TaskModelBudgetView? budget, TaskControlReceipt claim, CancellationToken ct)
        {
            var (lane, model) = Starting(task);
            switch (command.Operation)
            {
                case "stop":
                    if (claim.RunId.Length == 0) return Done(claim, fingerprint, "Rejected", "Nothing is running.");
                    _runner.Cancel();
                    return Done(claim, fingerprint, "Accepted", "Stop requested.");
                case "editorEdit.cancel":
                    if (claim.RunId.Length == 0) return Done(claim, fingerprint, "Rejected", "No edit is in progress.");
                    ExpireEdit(claim.RunId);
                    return Done(claim, fingerprint, "Accepted", "The edit was cancelled.");
                case "editorEdit.request":
                    return Task.FromResult(StartEdit(command, EditorSelections.Resolve(command.EditorContext!), task, prefs!, claim, fingerprint));
                case "send":
                    return _runner.TrySendCore(command.Text, lane ?? prefs!.DefaultLane ?? "", MileVanPermissions.ForSession(prefs!.Mode, task),
                            prefs.HandOffOnRefusal, model, false, null, null, localInferenceOnly: task.LocalInferenceOnly, logicalRunId: claim.RunId)
                        ? Done(claim, fingerprint, "Accepted", "The message was sent.")
                        : Done(claim, fingerprint, "Rejected", "The task is busy. Send again when its work ends.");
                case "plan.set":
                    if (!bool.TryParse(command.Text, out var enabled))
                        return Done(claim, fingerprint, "Rejected", "Plan mode is set with true or false.");
                    return CompleteAsync(_runner.SavePlanModeAsync(enabled, command.OperationId), claim, fingerprint,
                        enabled ? "Plan mode is on." : "Plan mode is off.");
                case "plan.approve":
                    var approved = _runner.ApprovePlanAsync(lane ?? prefs!.DefaultLane ?? "", MileVanPermissions.ForSession(prefs!.Mode, task),
                        prefs.HandOffOnRefusal, model, string.IsNullOrWhiteSpace(command.Text) ? null : command.Text, claim.RunId);
                    return CompleteAsync(approved, claim, fingerprint, "The plan was approved.", () => approved.Result);
                case "route.setStarting":
                    var value = command.Value!;
                    if (value.Lane is not { } starting || !_runner.ReadRouteStatus(starting, value.Model, prefs!.HandOffOnRefusal).Options
                            .Any(o => string.Equals(o.Name, starting, StringComparison.OrdinalIgnoreCase)))
                        return Done(claim, fingerprint, "Rejected", "That route is not configured.");
                    _sessions.SetControlStartingUnderLease(task.Id, task.StartingPreferenceRevision, starting, value.Model, command.OperationId);
                    return Done(claim, fingerprint, "Accepted", "The starting route was saved.");
                case "route.switchActive":
                    if (claim.RunId.Length == 0) return Done(claim, fingerprint, "Rejected", "No turn is running.");
                    if (command.Value is not { Lane: not null, Model: not null } target)
                        return Done(claim, fingerprint, "Rejected", "Name the lane and model to switch to.");
                    return SwitchAsync(claim, fingerprint, target);
                case "budget.set" or "budget.account" when budget is null:
                    return Done(claim, fingerprint, "Rejected", "Budget commands need protocol version 2.");
                case "budget.set":
                    decimal? limit = null;
                    if (!string.IsNullOrWhiteSpace(command.Text))
                    {
                        if (!decimal.TryParse(command.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var usd) || usd < 0)
                            return Done(claim, fingerprint, "Rejected", "The budget is an amount in US dollars, or empty for none.");
                        limit = usd;
                    }
                    _sessions.SetBudgetUnderLeaseAsync(task.Id, budget!.RootTaskId, budget.Revision, limit, command.OperationId, ct).GetAwaiter().GetResult();
                    return Done(claim, fingerprint, "Accepted", limit is null ? "The budget cap was removed." : "The budget cap was saved.");
                case "budget.account":
                    if (!Guid.TryParse(command.Text, out var attempt))
                        return Done(claim, fingerprint, "Rejected", "Name the attempt whose charge is uncertain.");
                    _sessions.AccountUnderLeaseAsync(task.Id, budget!.RootTaskId, budget.Revision, attempt, command.OperationId, ct).GetAwaiter().GetResult();
                    return Done(claim, fingerprint, "Accepted", "The uncertain charge was counted at its ceiling.");
                default:
                    return Done(claim, fingerprint, "Rejected", "This task does not take that command.");
            }
        }
    }
}
