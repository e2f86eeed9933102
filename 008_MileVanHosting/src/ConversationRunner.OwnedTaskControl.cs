/*
 * Lets an IDE-side task endpoint drive one conversation runner's task. Through it the endpoint can
 * attach a debugger, request and read back selection edits, generate inline completions, read the
 * title, start session hooks and apply control commands. Several entry points re-validate the
 * binding through SessionAsync and check closed and disposed state under the runner's shared _gate
 * lock, throwing TaskControlConflictException when the endpoint no longer matches. Commands are
 * fingerprinted with SHA-256 and recorded in a per-task journal by Finish. A repeated operation ID
 * with the same payload replays its receipt, and one with a different payload is refused.
 * Selection edits and completions take the runner's turn admission, and an edit turn runs in the
 * background holding it until the turn ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SydeTor.Coding;
using SydeTor.Coding.Ide;
using MileVan.Hosting;
using SydeTor.Agent.Runtime;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting
{
    public sealed partial class ConversationRunner : System.IAsyncDisposable, System.IDisposable
    {
        internal sealed partial class OwnedTaskControl : SydeTor.Coding.TaskControl.ILocalTaskControl, SydeTor.Coding.TaskControl.ILocalInlineCompletion, SydeTor.Coding.TaskControl.ILocalTaskDebugger
        {
            /// <summary>
            /// Returns the debugger session, created once per endpoint, and claims the runner-wide
            /// debugger slot for this endpoint; another endpoint asking while this one holds the
            /// slot gets a conflict.
            /// </summary>
            public SydeTor.Coding.TaskControl.TaskDebuggerSession Debugger
            {
                get
                {
                    lock (_runner._gate)
                    {
                        // A recovery hold, or an owner generation that differs from the runner's
                        // current owner, refuses access, so an endpoint from an earlier owner
                        // cannot attach.
                        if (_closed || _runner._disposed || _recoveryHold != null || _runner._taskOwner?.Generation != _binding.OwnerGeneration) throw new SydeTor.Coding.TaskControl.TaskControlConflictException("This task owner is unavailable for debugging.");
                        var shared = _runner._debuggerOwner;
                        if (shared != null && !ReferenceEquals(shared, this)) throw new SydeTor.Coding.TaskControl.TaskControlConflictException("Another task endpoint owns the debugger.");
                        // The first callback re-validates the binding and then repeats the closure
                        // and generation checks under the lock, because ownership can change
                        // during the awaited lookup. The second asks the default permission policy
                        // for this checkout whether "debugger.inspect", with no side effect, runs.
                        _debugger ??= new SydeTor.Coding.TaskControl.TaskDebuggerSession(_binding, async ct =>
                        {
                            await SessionAsync(ct).ConfigureAwait(false);
                            lock (_runner._gate) if (_closed || _runner._disposed || _runner._taskOwner?.Generation != _binding.OwnerGeneration) throw new SydeTor.Coding.TaskControl.TaskControlConflictException("The debugger task owner changed.");
                        }, async ct => (await MileVanPermissions.PolicyAsync(SydeTor.Coding.Permissions.CodingPermissionMode.Default, _runner._services, null, _binding.Checkout, ct).ConfigureAwait(false)).Decide("debugger.inspect", SydeTor.Agent.Catalog.ToolSideEffect.None).Runs, null);
                        // The slot is recorded only after every check passed, so a refused caller
                        // never takes it.
                        _runner._debuggerOwner = this;
                        return _debugger;
                    }
                }
            }

            /// <summary>
            /// Handler for EditorSelections.TokenRetired, subscribed in StartEdit: when the retired
            /// token backs the current edit proposal, that proposal is expired. ExpireEdit takes
            /// _gate again, which works because Monitor locks are reentrant.
            /// </summary>
            void RetireSelection(string token)
            {
                lock (_runner._gate)
                    if (_editSelection?.Token == token && _editResult is { } result)
                        ExpireEdit(result.RunId);
            }

            /// <summary>
            /// Returns the stored proposal only if it belongs to runId and the same selection and
            /// the selection still resolves. Every other case, including a selection that stopped
            /// resolving, yields an "Expired" result asking for a new edit.
            /// </summary>
            public async Task<SydeTor.Coding.TaskControl.TaskEditorEditResult> ReadEditorEditAsync(string runId, SydeTor.Coding.TaskControl.TaskEditorContextRef selection, CancellationToken ct)
            {
                // The binding check awaits, so it runs before the lock is taken.
                await SessionAsync(ct).ConfigureAwait(false);
                lock (_runner._gate)
                {
                    if (_closed || _runner._disposed) throw new SydeTor.Coding.TaskControl.TaskControlConflictException("This task owner has closed.");
                    if (_editResult is { } result && result.RunId == runId && _editSelection == selection)
                    {
                        // Resolve is called only to test that the selection is still valid; a
                        // conflict clears the stored proposal so later reads expire at once.
                        try { EditorSelections.Resolve(selection); return result; }
                        catch (SydeTor.Coding.TaskControl.TaskControlConflictException) { ExpireEdit(runId); }
                    }
                    return new(runId, "Expired", "The proposal or selection is no longer available. Request a new edit.", null, null, null, null, false);
                }
            }

            /// <summary>
            /// Clears the proposal and its selection only when runId is the current one, so a late
            /// expiry for an older run cannot wipe a newer proposal. If the runner's active editor
            /// edit is that run, its turn is cancelled too.
            /// </summary>
            void ExpireEdit(string runId)
            {
                lock (_runner._gate)
                {
                    if (_editResult?.RunId != runId) return;
                    _editResult = null;
                    _editSelection = null;
                    if (_runner._editorEditRunId == runId) _runner._turnCts?.Cancel();
                }
            }

            /// <summary>
            /// Admits a selection edit and starts it as a background turn, returning the Accepted
            /// receipt without waiting for the turn. Rejections are also journaled through Finish,
            /// so a retry with the same operation ID replays the same rejection.
            /// </summary>
            SydeTor.Coding.TaskControl.TaskControlReceipt StartEdit(
                SydeTor.Coding.TaskControl.TaskControlCommand command, IdeDocumentContext document,
                WorkspaceSessionInfo task, AppPreferences prefs, SydeTor.Coding.TaskControl.TaskControlReceipt claim,
                string fingerprint)
            {
                var selection = command.EditorContext!;
                // Either an empty selection text or a start position equal to the end position is
                // rejected.
                if (document.SelectionText.Length == 0 || document.StartLine == document.EndLine && document.StartColumn == document.EndColumn)
                    return Finish(claim, fingerprint, "Rejected", "Select a nonempty range before requesting an edit.");
                TimeSpan remaining;
                // A selection that no longer resolves counts as having zero time left, so it falls
                // into the expired rejection instead of throwing.
                try { remaining = EditorSelections.Remaining(selection); }
                catch (SydeTor.Coding.TaskControl.TaskControlConflictException) { remaining = TimeSpan.Zero; }
                if (remaining <= TimeSpan.Zero)
                    return Finish(claim, fingerprint, "Rejected", "The selection expired.");
                // A null admission means another turn holds the slot.
                var admission = _runner._runAdmission.TryEnterTurn();
                if (admission is null) return Finish(claim, fingerprint, "Rejected", "The execution owner is busy.");
                SydeTor.Coding.TaskControl.TaskControlReceipt accepted;
                // The acceptance is journaled before any state changes; if saving throws, the
                // admission is released so the slot is not leaked.
                try { accepted = Finish(claim, fingerprint, "Accepted", "Selection edit accepted."); }
                catch { admission.Dispose(); throw; }
                var runId = claim.RunId;
                var (lane, model) = Starting(task);
                // The request carries only the selected text, withholds host tools and starts on
                // the task's starting lane and model.
                var request = new SydeTor.Coding.Routing.CodingTurnRequest
                {
                    ConversationId = task.Id,
                    UserMessage = command.Text,
                    SelectionEdit = new SydeTor.Coding.Routing.CodingSelectionEdit(document.SelectionText),
                    Workspace = new CodingWorkspace { RepositoryRoot = _binding.Checkout },
                    LaneName = lane,
                    ModelOverride = model,
                    LocalInferenceOnly = task.LocalInferenceOnly,
                    AllowHandOff = prefs.HandOffOnRefusal,
                    HostToolsWithheld = true,
                };
                // The flag keeps the retirement handler subscribed once per endpoint however many
                // edits start.
                if (!_listeningForStage) { EditorSelections.TokenRetired += RetireSelection; _listeningForStage = true; }
                _editSelection = selection;
                _editResult = new(runId, "Running", "Preparing an edit proposal.", null, null, null, null, false);
                _editLocalOnly = task.LocalInferenceOnly;
                _runner._editActivity = new(runId, DateTime.UtcNow, Array.Empty<SydeTor.Coding.Agents.AgentModelRoute>(), null, null, null);
                // The previous token source is disposed and replaced, so later cancellation
                // through _turnCts reaches this edit turn only.
                _runner._turnCts?.Dispose();
                _runner._turnCts = new CancellationTokenSource();
                var cancellation = _runner._turnCts.Token;
                _runner._runtimeHandoffEligible = false;
                _runner._completionCommitted = false;
                _runner._running = true;
                // The turn's result is passed to Complete and any failure is swallowed. The
                // admission taken above is held until the turn ends and released in finally
                // whatever the outcome.
                _runner._turnTask = Task.Run(async () =>
                {
                    try { Complete(runId, await _runner.RunTurnAsync(runId, request, cancellation, cancellation)); }
                    catch { }
                    finally { admission.Dispose(); }
                });
                return accepted;
            }

            public SydeTor.Coding.TaskControl.TaskInlineCompletions Completions { get; } = new(null);

            /// <summary>
            /// Produces an inline completion only when turn admission is granted and no recovery
            /// hold is set; otherwise it returns a "held" outcome. The admission is disposed when
            /// the method returns, so it is held for the whole completion. A fresh DI scope
            /// supplies services for the one call, and InlinePlanAsync is passed as the plan
            /// callback.
            /// </summary>
            public async Task<SydeTor.Coding.TaskControl.InlineOutcome> GenerateAsync(SydeTor.Coding.TaskControl.InlineRequest request, CancellationToken ct)
            {
                // A null admission is harmless in a using declaration; the check below handles it.
                using var admission = _runner._runAdmission.TryEnterTurn();
                if (admission is null || _recoveryHold is not null)
                    return new("held", null, null, false, "The task owner is unavailable for completion.");
                using var scope = _runner._services.CreateScope();
                return await SydeTor.Coding.Routing.CodingInlineCompletion.GenerateAsync(
                    scope.ServiceProvider, _binding.TaskId, request.Document,
                    ct => InlinePlanAsync(request, ct), ct).ConfigureAwait(false);
            }

            /// <summary>
            /// Wires the endpoint to its runner and binding. The journal and preferences store live
            /// under the data paths, with the journal keyed by task ID, and selection tokens are
            /// scoped to the checkout. A non-null recoveryHold is the held state that the debugger,
            /// completions and session hooks check.
            /// </summary>
            public OwnedTaskControl(ConversationRunner runner, SydeTor.Coding.TaskControl.TaskControlBinding binding, IdeCompanionTasks tasks, WorkspaceSessionCatalog catalog, MileVanDataPaths paths, string? recoveryHold, TaskObservation? heldObservation, string? heldLastRun, string ownerKind)
            {
                _runner = runner;
                _binding = binding;
                _tasks = tasks;
                _sessions = catalog;
                _recoveryHold = recoveryHold;
                _heldObservation = heldObservation;
                _heldLastRun = heldLastRun;
                _ownerKind = ownerKind;
                _journal = new FileTaskControlJournal(paths, _binding.TaskId);
                _preferences = new AppPreferencesStore(paths);
                _pending = new();
                EditorSelections = new(_binding.Checkout, null);
            }

            public SydeTor.Coding.TaskControl.TaskControlBinding Binding { get { return _binding; } }
            public string OwnerKind { get { return _ownerKind; } }
            public SydeTor.Coding.TaskControl.TaskEditorSelections EditorSelections { get; }
            /// <summary>
            /// Returns the task title clipped to 160 characters, after confirming the binding still
            /// holds and the endpoint is open.
            /// </summary>
            public async Task<string> ReadTitleAsync(CancellationToken ct)
            {
                var task = await SessionAsync(ct).ConfigureAwait(false);
                lock (_runner._gate)
                    if (_closed || _runner._disposed)
                        throw new SydeTor.Coding.TaskControl.TaskControlConflictException("This task owner has closed.");
                return task.Title.Length <= 160 ? task.Title : task.Title[..160];
            }
            /// <summary>
            /// The first call's hooks task is cached and returned to later callers, so they share
            /// one run, which gets the first caller's token. Under a recovery hold no hooks start.
            /// The source is "new" when the transcript is empty, otherwise "resume".
            /// </summary>
            public Task OpenSessionHooksAsync(CancellationToken ct)
            {
                lock (_runner._gate)
                {
                    // A closed endpoint throws ObjectDisposedException here, unlike the conflict
                    // exception used elsewhere.
                    if (_closed || _runner._disposed) throw new ObjectDisposedException(nameof(OwnedTaskControl));
                    if (_recoveryHold != null) return Task.CompletedTask;
                    return _openingHooks ??= _runner.RunSessionStartHooksAsync(_runner._entries.Count == 0 ? "new" : "resume", ct);
                }
            }
            /// <summary>
            /// Confirms the endpoint still matches the task. The IDE view for this checkout and
            /// task must carry this binding's ID, and the session catalog must still know the task;
            /// otherwise callers are told to attach again.
            /// </summary>
            async Task<WorkspaceSessionInfo> SessionAsync(CancellationToken ct)
            {
                var view = await _tasks.FindAsync(_binding.Checkout, _binding.TaskId, ct).ConfigureAwait(false);
                var task = await _sessions.ObserveAsync(_binding.TaskId, ct).ConfigureAwait(false);
                if (task is null || view?.BindingId != _binding.BindingId)
                    throw new SydeTor.Coding.TaskControl.TaskControlConflictException("The task checkout changed. Attach again.");
                return task;
            }

            /// <summary>
            /// Picks the lane and model a new turn starts with; an explicit selection wins,
            /// otherwise the lane name and that lane's model choice. Example: no selection,
            /// LaneName "fast", ModelChoices {"fast": "m1"} gives ("fast", "m1"); with no lane both
            /// are null.
            /// </summary>
            static (string? Lane, string? Model) Starting(WorkspaceSessionInfo task)
            {
                var lane = task.Selection?.Route ?? task.LaneName;
                return (lane, task.Selection?.Model ?? (lane is null ? null : task.ModelChoices.GetValueOrDefault(lane)));
            }

            /// <summary>
            /// Truncates by UTF-16 code units; a string at or under the limit is returned
            /// unchanged.
            /// </summary>
            static string Clip(string text, int limit) => text.Length <= limit ? text : text[..limit];
            /// <summary>
            /// Hashes the task, preference, budget and plan values into an uppercase 64-character
            /// SHA-256 hex string, so a change to any one of them gives a different stamp. A
            /// missing budget contributes null fields.
            /// </summary>
            string Stamp(WorkspaceSessionInfo task, AppPreferences prefs, SydeTor.Abstractions.Budgets.TaskModelBudgetView? budget) =>
                Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
                {
                    budget?.RootTaskId,
                    budget?.Revision,
                    task.Selection,
                    task.StartingPreferenceRevision,
                    task.LaneName,
                    task.DestinationRevision,
                    task.LocalInferenceOnly,
                    task.PermissionMode,
                    prefs.Mode,
                    prefs.HandOffOnRefusal,
                    prefs.ControlRevision,
                    _runner._planRevision,
                    _runner._proposalId,
                    _runner._plan.UpdatedUtc,
                })));
            /// <summary>
            /// Builds at most 96 route options, clipping each text to a fixed length. The enabled
            /// flag comes from the enabled or blocked cell depending on local. The fifth argument
            /// is false whenever local-only is active or the lane's availability is
            /// ConnectionAvailableFreeUpdating. When both activeLocal and local are set, the
            /// effective availability is tested instead.
            /// </summary>
            static IReadOnlyList<SydeTor.Coding.TaskControl.TaskControlOption> Options(CodingRouteStatusSnapshot route, bool local, bool activeLocal = false)
                => route.Options.Take(96)
                    .Select(lane =>
                    {
                        var (glyph, enabled, disabled, blockedEnabled, limitEnabled) = CodingRouteMenuPresenter.Cell(lane, localOnlyActive: activeLocal);
                        var selection = (activeLocal && local ? CodingRouteMenuPresenter.EffectiveAvailability(lane) : lane.Availability) == CodingRouteAvailability.ConnectionAvailableFreeUpdating;
                        return new SydeTor.Coding.TaskControl.TaskControlOption(lane.Name, Clip($"{glyph} {lane.SelectionLabel}", 128), Clip(CodingRouteMenuPresenter.Subline(lane), 256),
                            local ? enabled : blockedEnabled, !(activeLocal || selection), limitEnabled,
                            Clip(disabled, 512), Clip(CodingRouteMenuPresenter.RuntimeBadge(lane, local), 48));
                    }).ToArray();
            /// <summary>
            /// More than 16 permissions, any permission over 256 characters or a title over 1024
            /// marks the request oversized. Values are still sent clipped, the two trailing flags
            /// flip, and the user is sent to the desktop. Example: 20 permissions send the first 16
            /// with oversized set.
            /// </summary>
            static SydeTor.Coding.TaskControl.TaskControlInput PermissionInput(PermissionEntry permission)
            {
                var oversized = permission.Permissions.Count > 16 || permission.Permissions.Any(p => p.Length > 256) || permission.Title.Length > 1024;
                return new SydeTor.Coding.TaskControl.TaskControlInput(permission.RequestId, "permission", Clip(permission.Title, 1024),
                    permission.Permissions.Take(16).Select(p => Clip(p, 256)).ToArray(), Array.Empty<string>(), false, false, !oversized, oversized,
                    oversized ? "Open the full permission request on desktop to approve it." : null);
            }
            /// <summary>
            /// Lists at most eight pending inputs in transcript order, and none once the turn has
            /// stopped or is cancelling. An entry counts only if it is marked pending and the
            /// broker or question service still holds its request, so a stale transcript flag is
            /// not offered.
            /// </summary>
            IReadOnlyList<SydeTor.Coding.TaskControl.TaskControlInput> Inputs()
            {
                if (!_runner._running || (_runner._turnCts?.IsCancellationRequested ?? false))
                    return Array.Empty<SydeTor.Coding.TaskControl.TaskControlInput>();
                var permissions = _runner._broker;
                var questions = _runner._questions?.PendingRequestIds;
                return _runner._entries.Select(entry => entry switch
                    {
                        PermissionEntry permission when permission.IsPending && (permissions?.IsPendingFor(permission.RequestId, _binding.TaskId) ?? false)
                            => PermissionInput(permission),
                        QuestionEntry question when question.IsPending && (questions?.Contains(question.RequestId) ?? false)
                            => new SydeTor.Coding.TaskControl.TaskControlInput(question.RequestId, "question", Clip(question.Question, 2000), Array.Empty<string>(),
                                question.Options.Take(16).Select(o => Clip(o.Label, 512)).ToArray(), question.AllowMultiple, question.AllowFreeText, true, false, null),
                        _ => null,
                    })
                    .OfType<SydeTor.Coding.TaskControl.TaskControlInput>().Take(8).ToArray();
            }
            /// <summary>
            /// Reduces a transcript entry to a kind and text; tool calls show name then state, and
            /// any unlisted entry type is reported as "changes".
            /// </summary>
            static SydeTor.Coding.TaskControl.TaskControlEntry Project(TranscriptEntry entry)
            {
                var (kind, text) = entry switch
                {
                    UserEntry user => ("user", user.Text),
                    AssistantEntry assistant => ("assistant", assistant.Text),
                    ToolCallEntry tool => ("tool", tool.ToolName + " " + tool.State),
                    NoticeEntry notice => ("notice", notice.Text),
                    PermissionEntry permission => ("permission", permission.Title),
                    QuestionEntry question => ("question", question.Question),
                    SideBySideComparisonEntry comparison => ("comparison", comparison.Comparison.ModeLabel + ": " + comparison.Comparison.Prompt),
                    _ => ("changes", "Workspace changes"),
                };
                return Bounded(entry.Id, kind, text);
            }
            /// <summary>
            /// Keeps the first 1024 characters and flags truncation: a 1500-character text yields
            /// 1024 characters with the flag true.
            /// </summary>
            static SydeTor.Coding.TaskControl.TaskControlEntry Bounded(string id, string kind, string text)=> new(id,kind,text.Length<=1024?text:text[..1024],text.Length>1024);
            /// <summary>
            /// The command must be valid and name this binding; copying our owner generation in
            /// means a command from an earlier generation of the same binding still matches. Stop
            /// and edit-cancel skip runtime admission, the control lease and the journal lookup, so
            /// those cannot hold them up.
            /// </summary>
            public async Task<SydeTor.Coding.TaskControl.TaskControlReceipt> ApplyAsync(SydeTor.Coding.TaskControl.TaskControlCommand command, CancellationToken ct)
            {
                if (!SydeTor.Coding.TaskControl.LocalTaskControlServer.Valid(command) || command.Binding! with { OwnerGeneration = _binding.OwnerGeneration } != _binding)
                    throw new SydeTor.Coding.TaskControl.TaskControlConflictException("The command does not identify this task and checkout.");
                // The fingerprint covers the whole command, so the same operation ID with any
                // other field changed is a different command to Prior.
                var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(command)));
                if (command.Operation is "stop" or "editorEdit.cancel")
                {
                    var selected = await SessionAsync(ct).ConfigureAwait(false);
                    return await Admit(command, selected, null, fingerprint, ct, null).ConfigureAwait(false);
                }
                // With a runtime work tracker present, failing to enter it means the runtime is
                // changing and the command is refused; with none, the command proceeds.
                using var admission = _runner.RuntimeWork?.TryEnter();
                if (_runner.RuntimeWork is not null && admission is null)
                    throw new SydeTor.Coding.TaskControl.TaskControlConflictException("The desktop runtime is changing. Refresh the connection.");
                Task<SydeTor.Coding.TaskControl.TaskControlReceipt> intake;
                WorkspaceSessionInfo task;
                SydeTor.Abstractions.Budgets.TaskModelBudgetView? budget;
                // The lease covers binding validation, the journal check and starting admission;
                // the admission task is awaited only after the lease is released.
                using (await _sessions.AcquireControlAdmissionAsync(ct).ConfigureAwait(false))
                {
                    var selected = await SessionAsync(ct).ConfigureAwait(false);
                    task = selected;
                    Task<SydeTor.Coding.TaskControl.TaskControlReceipt>? prior;
                    lock (_runner._gate)
                    {
                        if (_closed || _runner._disposed) throw new SydeTor.Coding.TaskControl.TaskControlConflictException("This task owner has closed.");
                        prior = Prior(command, fingerprint, _journal.Read());
                    }
                    if (prior is not null) intake = prior;
                    else
                    {
                        // Only version 2 commands read the budget under the catalog lease; other
                        // versions pass null.
                        budget = command.Version == 2 ? await _sessions.ReadBudgetUnderLeaseAsync(task.Id, ct).ConfigureAwait(false) : null;
                        intake = _preferences.WithControlSettings(prefs => Admit(command, task, prefs, fingerprint, ct, budget));
                    }
                }
                var receipt = await intake.ConfigureAwait(false);
                // An accepted starting-route change is announced to the runner and the catalog. An
                // observer failure is only logged, so the receipt still reaches the caller.
                if (receipt.Operation == "route.setStarting" && receipt.State == "Accepted")
                {
                    _runner.NotifyRouteSwitch();
                    try { _sessions.NotifyControlSelectionChanged(); }
                    catch (Exception ex) { _runner._logger.LogDebug(ex, "An observer failed after saving the starting route."); }
                }
                return receipt;
            }

            /// <summary>
            /// Returns the earlier outcome for a reused operation ID: the in-flight task while one
            /// is pending, else the journaled receipt. A matching ID with a different fingerprint
            /// is a conflict. Example: a retry sent while a route switch is still being confirmed
            /// gets the first call's task.
            /// </summary>
            Task<SydeTor.Coding.TaskControl.TaskControlReceipt>? Prior(SydeTor.Coding.TaskControl.TaskControlCommand command, string fingerprint, FileTaskControlJournal.State journal)
            {
                var prior = journal.Items.FirstOrDefault(i => i.Receipt.OperationId == command.OperationId);
                if (prior is null) return null;
                if (prior.Fingerprint != fingerprint)
                    throw new SydeTor.Coding.TaskControl.TaskControlConflictException("That operation ID belongs to another command.");
                return _pending.GetValueOrDefault(command.OperationId) ?? Task.FromResult(prior.Receipt);
            }
            /// <summary>
            /// The operation ID is passed as 32 hex digits without hyphens. Result is read only
            /// after the intake finished without throwing, and any status but Rejected counts as
            /// accepted.
            /// </summary>
            Task<SydeTor.Coding.TaskControl.TaskControlReceipt> SwitchAsync(SydeTor.Coding.TaskControl.TaskControlReceipt claim, string fingerprint, SydeTor.Coding.TaskControl.TaskControlValue value)
            {
                var intake = _runner.RequestRouteSwitchAsync(claim.RunId, claim.OperationId.ToString("N"), value.Lane, value.Provider, value.Model);
                var task = CompleteAsync(intake, claim, fingerprint, "Switch request saved.", () => intake.Result.Status is not RouteSwitchStatus.Rejected);
                // An unfinished task is registered so retries through Prior can await it;
                // CompleteAsync removes the entry when it ends.
                if (!task.IsCompleted) _pending[claim.OperationId] = task;
                return task;
            }

            /// <summary>
            /// Waits for intake, then journals the receipt under _gate with the task owner bound.
            /// Accepted when intake finished and accepted approves (default yes), Rejected as held
            /// when it does not, and Uncertain when intake threw.
            /// </summary>
            async Task<SydeTor.Coding.TaskControl.TaskControlReceipt> CompleteAsync(Task intake, SydeTor.Coding.TaskControl.TaskControlReceipt claim, string fingerprint, string detail, Func<bool>? accepted = null)
            {
                bool attached;
                try { await intake.ConfigureAwait(false); attached = true; }
                catch (Exception) { attached = false; }
                // The pending entry is removed in finally, so even after a failed save a retry
                // falls back to the journal.
                lock (_runner._gate)
                    try
                    {
                        using var _ = _runner.BindTaskOwner();
                        var isAccepted = attached && (accepted?.Invoke() ?? true);
                        var completed = Finish(claim, fingerprint, isAccepted ? "Accepted" : attached ? "Rejected" : "Uncertain",
                            isAccepted ? detail : attached ? "The request was held." : "Durable intake was not confirmed. Inspect the task.");
                        _runner.NotifyRouteSwitch();
                        return completed;
                    }
                    finally { _pending.Remove(claim.OperationId); }
            }
            /// <summary>
            /// Stamps the claim with its final state and detail and stores it with the command
            /// fingerprint, which is what Prior matches on retry.
            /// </summary>
            SydeTor.Coding.TaskControl.TaskControlReceipt Finish(SydeTor.Coding.TaskControl.TaskControlReceipt claim, string fingerprint, string state, string detail)
            {
                var completed = claim with { State = state, Detail = detail };
                _journal.Save(_journal.Read(), new(completed, fingerprint));
                return completed;
            }
        }
    }
}
