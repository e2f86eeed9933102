/*
 * Prepares and guards a task checkout for the runner's commands. PrepareCheckoutAsync holds an
 * owner admission and gives the procedure's RunAsync three things: a planner, a runner for project
 * commands and a repeatable preparation check. PrepareInlineGenerationAsync checks preparation,
 * re-resolves the checkout and picks the lane and model for inline generation. In the owner store,
 * CompareExchangeCoreAsync lets a history replacement go ahead only for the guard's key, and only
 * when a predicate re-confirms preparation, the caller's check, the observed authority and that
 * the runner is not disposed. RunResolvedTaskCheckoutActionAsync runs a caller's action in the
 * resolved working directory once the binding matches the expected one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MileVan.Hosting.Projects;
using SydeTor.Agent.Procedures;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    private sealed partial class RunnerCommands :
        ITaskCheckoutPreparation,
        ITaskCommandControl,
        ITaskProjectCommandControl,
        ITaskTerminalControl
    {
        private sealed partial class OwnerStore :
            ICheckoutPreparationCommitStore,
            IAgentProcedureStore
        {
            /// <summary>
            /// The predicate handed to _files is synchronous, so each async step inside it is
            /// waited on with GetAwaiter().GetResult().
            /// </summary>
            private async Task<bool> CompareExchangeCoreAsync(
                AgentProcedureKey key, long version,
                AgentProcedureHistory replacement,
                Func<CancellationToken, Task> validate,
                Func<CancellationToken, Task<bool>> check,
                CancellationToken ct)
            {
                // Only the key held by the guard can be exchanged through this store; any other
                // key returns false without calling validate.
                if (key != _guard.Key) return false;
                // validate returns no result, so it can stop the exchange only by throwing.
                await validate(ct).ConfigureAwait(false);
                return await _files.CompareExchangeAsync(
                    key,
                    version,
                    replacement,
                    () =>
                    {
                        // Preparation is re-checked inside the predicate; no result is read, so it
                        // can fail only by throwing.
                        _procedure.CheckPreparationAsync(
                                _workspace,
                                _guard,
                                _compatibility,
                                _factCheck,
                                ct)
                            .GetAwaiter()
                            .GetResult();
                        // The caller's check runs after the preparation check; false here vetoes
                        // the replacement.
                        if (!check(ct).GetAwaiter().GetResult()) return false;
                        // Facts are observed again for the workspace's task, so the authority
                        // derived from them can be compared with the one stored in the guard.
                        var facts = _procedure._catalog.ObserveAsync(
                                _workspace.TaskId,
                                ct)
                            .GetAwaiter()
                            .GetResult();
                        // A null observation, or an authority that differs from _guard.Authority,
                        // refuses the exchange.
                        if (facts is null ||
                            _procedure.PreparationAuthorityAsync(
                                    _workspace,
                                    facts,
                                    _compatibility,
                                    ct)
                                .GetAwaiter()
                                .GetResult() != _guard.Authority)
                        {
                            return false;
                        }
                        // The disposed flag and the optional fact check are read under the
                        // runner's _gate lock, and cancellation is checked there too; a null
                        // _factCheck counts as passing.
                        lock (_procedure._runner._gate)
                        {
                            ct.ThrowIfCancellationRequested();
                            return !_procedure._runner._disposed &&
                                (_factCheck is null || _factCheck());
                        }
                    },
                    ct).ConfigureAwait(false);
            }
        }

        public async Task<CheckoutPreparationResult> PrepareCheckoutAsync(
            CheckoutPreparationOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            // For agent operations, a cancelled current turn token also cancels the run; with no
            // turn source, or for other operations, only options.Token applies.
            using var linked = CancellationTokenSource
                .CreateLinkedTokenSource(
                    options.Token,
                    options.AgentOperation
                        ? _runner._turnCts?.Token ?? CancellationToken.None
                        : CancellationToken.None);
            var token = linked.Token;
            // The admission stays held for the whole preparation run and is disposed on exit,
            // including when an exception is thrown.
            using var admission = EnterOwner(start: true);
            // The last argument is true when ExactChoices is null or empty: null or zero choices
            // give true, one choice gives false.
            return await _procedure.RunAsync(
                    _workspace,
                    _version,
                    _input.Compatibility,
                    _input.Commands,
                    (choices, t) =>
                    {
                        // Exact choices skip planning and are wrapped in a plan whose other two
                        // fields are null.
                        return options.ExactChoices is null
                            ? PlanPreparationAsync(
                                _workspace,
                                _input,
                                choices,
                                t)
                            : Task.FromResult(
                                new CheckoutPreparationPlan(
                                    options.ExactChoices,
                                    null,
                                    null));
                    },
                    async (command, id, t) =>
                    {
                        // Each project command starts with the same preparation check the run
                        // uses, then is awaited through the shell host by its start id and the
                        // procedure's id.
                        var start = await StartProjectAsync(
                                _workspace,
                                command,
                                v => CheckPreparationAsync(
                                    _workspace,
                                    _input,
                                    options.AgentOperation,
                                    options.Authorize,
                                    v),
                                t,
                                id)
                            .ConfigureAwait(false);
                        return await _shells.WaitForProjectAsync(
                                TaskId,
                                start.Id,
                                id,
                                t)
                            .ConfigureAwait(false);
                    },
                    token =>
                        CheckPreparationAsync(
                            _workspace,
                            _input,
                            options.AgentOperation,
                            options.Authorize,
                            token),
                    options.Progress,
                    token,
                    options.ExactChoices is null ||
                        options.ExactChoices.Count == 0)
                .ConfigureAwait(false);
        }

	    /// <summary>
	    /// Preparation is checked as a non-agent operation with no authorization, and only then is
	    /// the checkout resolved.
	    /// </summary>
	    public async Task<InlineGenerationPlan> PrepareInlineGenerationAsync(
	        CancellationToken ct)
	    {
            await CheckPreparationAsync(_workspace, _input, false, null, ct)
                .ConfigureAwait(false);
            var (facts, resolved) = await ResolveAsync(ct).ConfigureAwait(false);
            // If the resolved workspace differs from the one this command set was built for,
            // planning stops.
            if (_workspace != resolved)
                throw new InvalidOperationException(
                    "The planning checkout changed.");
            var settings = new AppPreferencesStore(_paths).ReadForTaskControl();
            // The selection's route wins over the lane name. The model falls back to the lane's
            // ModelChoices entry: with no selection and a lane "a" that has no entry, the model is
            // null.
            string? lane = facts.Selection?.Route ??
                facts.LaneName;
            string? model = facts.Selection?.Model ??
                (lane is null
                    ? null
                    : facts.ModelChoices.GetValueOrDefault(lane));
            var status = _runner.ReadRouteStatus(
                lane,
                model,
                settings.HandOffOnRefusal);
            var start = status.StartingLane;
            // Both a starting lane and a starting model are required; otherwise the caller is
            // asked to choose a planning model.
            if (start is null ||
                status.StartingModel is not { } selectedModel)
                throw new InvalidOperationException(
                    "Choose a planning model for this task.");
            // An offered option with the same provider and model and a local inference route is
            // preferred. Otherwise the starting lane is copied with the selected model. Either way
            // the plan keeps the starting lane's name.
            var preferred = status.Options.FirstOrDefault(l =>
                l.Provider == start.Provider &&
                l.Model == selectedModel &&
                l.LocalInferenceRoute is { }) ??
                    start with { Model = selectedModel };
            // A fallback lane is passed only when hand-off on refusal is enabled and the fallback
            // state is Configured; otherwise it is null.
            return new InlineGenerationPlan(
                preferred with { Name = start.Name },
                settings.HandOffOnRefusal &&
                    status.Fallback.State ==
                        CodingRefusalFallbackState.Configured
                        ? status.Fallback.Lane
                        : null,
                facts.LocalInferenceOnly,
                facts.StartingPreferenceRevision,
                facts.DestinationRevision,
                settings.HandOffOnRefusal);
	    }

            private async Task<T> RunResolvedTaskCheckoutActionAsync<T>(
                TaskCommandBinding expected,
                Func<Func<CancellationToken, Task>, Task<T>> launch,
                CancellationToken ct)
            {
                using var admission =
                    EnterOwner(start: true);
                var (workspace, binding) = await ResolveAsync(ct)
                    .ConfigureAwait(false);
                // A resolved binding that differs from the expected one throws before the catalog
                // is asked to run anything.
                if (expected != binding)
                    throw new InvalidOperationException(
                        "The displayed task checkout changed. Reopen the command panel.");
                // launch receives a check callback that completes at once, so no extra preparation
                // check runs around the action.
                return await _catalog.RunSessionWorkspaceActionAsync(
                        workspace,
                        binding.WorkingDirectory,
                        () => launch(_ => Task.CompletedTask),
                        ct)
                    .ConfigureAwait(false);
            }
    }
}
