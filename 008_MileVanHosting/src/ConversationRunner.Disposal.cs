/*
 * Creates task-control handles for a conversation, applies goal control requests, and shuts the
 * runner down. StartTaskControlAsync finds the saved IDE companion task for a checkout and ties it
 * to the current task owner's generation. If restoring history requires recovery, it records that
 * as a problem instead of failing. ControlGoalAsync cancels a running goal turn under _gate before
 * passing the control to the orchestrator, then raises Changed. DisposeCoreAsync withdraws the
 * desktop endpoint and drains control, command admission, plan save, turn, journal and session
 * end. It then retries stopping owned shells, runs the end hook, disposes the turn token source
 * and completes _closed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Continual;
using SydeTor.Coding;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Goals;
using SydeTor.Coding.TaskControl;
using MileVan.Hosting.Extensions;
using System.Runtime.ExceptionServices;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// With alreadyRestored set, history is not reloaded and the handle is marked "desktop" instead
    /// of "headless".
    /// </summary>
    internal async Task<OwnedTaskControl> StartTaskControlAsync(string checkout, CancellationToken ct = default(CancellationToken), bool alreadyRestored = false)
    {
        MileVanDataPaths paths = _services.GetRequiredService<MileVanDataPaths>();
        WorkspaceSessionCatalog workspaces = _services.GetRequiredService<WorkspaceSessionCatalog>();
        // The lambda passed here returns null for any string it is given.
        IdeCompanionTasks companionTasks = new IdeCompanionTasks(workspaces, paths, (string _) => null);
        // A null result means no saved task matches this checkout and conversation, which throws
        // the conflict exception below.
        SydeTor.Coding.Ide.IdeCompanionTask? task = await companionTasks.FindAsync(checkout, ConversationId, ct).ConfigureAwait(continueOnCapturedContext: false);
        if (task == null)
        {
            throw new TaskControlConflictException("The saved task does not match this checkout.");
        }
        string profileId = companionTasks.ProfileId;
        string id = task.Id;
        string workingRoot = task.WorkingRoot;
        string bindingId = task.BindingId;
        CodingTaskOwner? taskOwner = _taskOwner;
        if (taskOwner == null)
        {
            throw new InvalidOperationException("A task owner is required.");
        }
        // The binding captures the owner's Generation as it is at this moment, not as it may
        // change later.
        TaskControlBinding binding = new TaskControlBinding(profileId, id, workingRoot, bindingId, taskOwner.Generation);
        string? problem = null;
        // Only TaskRecoveryRequiredException is caught, and its message becomes the problem. Any
        // other exception from LoadHistoryAsync propagates to the caller.
        try
        {
            if (!alreadyRestored)
            {
                await LoadHistoryAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        catch (TaskRecoveryRequiredException ex)
        {
            problem = ex.Message;
        }
        // The job and the task observation are read only when there is a problem. The route-switch
        // turn is RouteSwitchTurnId if set, otherwise the TurnId of the last entry in
        // RouteSwitches, otherwise null.
        ConversationJob? value = ((problem == null) ? null : _jobs?.Load(task.Id));
        return new OwnedTaskControl(this, binding, companionTasks, workspaces, paths, problem, (problem == null) ? null : TaskObservation.Read(paths, task.Id), value?.RouteSwitchTurnId ?? value?.RouteSwitches.LastOrDefault()?.TurnId, alreadyRestored ? "desktop" : "headless");
    }

    public async Task ControlGoalAsync(CodingGoalControl control)
    {
        lock (_gate)
        {
            // Returns silently, with no Changed event, while disposed or still awaiting saved
            // history.
            if (_disposed || AwaitingSavedHistory)
            {
                return;
            }
        }
        using IDisposable? ownerScope = BindTaskOwner();
        CodingGoalOrchestrator? orchestrator = _services.GetService<CodingGoalOrchestrator>();
        if (orchestrator == null)
        {
            return;
        }
        bool stopping;
        lock (_gate)
        {
            // Only a running goal is stopped. Bumping _stopGeneration, clearing steering, pausing
            // the queue and cancelling the turn all happen in one lock, before the orchestrator
            // call is awaited.
            stopping = _runningGoal;
            if (stopping)
            {
                _stopGeneration++;
                _resumeSteering = false;
                _queuePaused = true;
                _turnCts?.Cancel();
            }
        }
        ContinualObjectiveSnapshot? snapshot = await orchestrator.ControlAsync(ConversationId, control).ConfigureAwait(continueOnCapturedContext: false);
        lock (_gate)
        {
            // A null snapshot keeps the previous goal rather than clearing it.
            _goal = snapshot ?? _goal;
        }
        if (stopping)
        {
            // Pending questions are declined only when this call stopped a running goal.
            DeclinePendingQuestions();
        }
        Changed?.Invoke();
    }

    private async Task DisposeCoreAsync()
    {
        try
        {
            // Exchange clears the field atomically, so a repeated dispose finds null and does not
            // dispose the endpoint twice.
            LocalTaskControlServer? endpoint = Interlocked.Exchange(ref _desktopEndpoint, null);
            try
            {
                if (endpoint != null)
                {
                    await endpoint.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "The task endpoint could not be withdrawn.");
            }
            try
            {
                OwnedTaskControl? desktopControl = _desktopControl;
                if (desktopControl != null)
                {
                    await desktopControl.StopAndDrainAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "A closing control receipt requires recovery.");
            }
            Task? turnTask;
            Task? planSave;
            Task? commandAdmission;
            // The three tasks are read under the lock and awaited outside it, so no await happens
            // while _gate is held.
            lock (_gate)
            {
                turnTask = _turnTask;
                planSave = _planSave;
                commandAdmission = _commandsAdmitted?.Task;
            }
            if (commandAdmission != null)
            {
                await commandAdmission.ConfigureAwait(continueOnCapturedContext: false);
            }
            // AdmissionsDrained runs only after any in-flight command admission has completed.
            _commands?.AdmissionsDrained();
            try
            {
                if (planSave != null)
                {
                    await planSave.ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "A pending plan setting could not be saved.");
            }
            try
            {
                // A fault from the turn task is not caught here. The finally still drains the
                // journal and awaits session end, then the outer catch logs the fault.
                if (turnTask != null)
                {
                    await turnTask.ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            finally
            {
                try
                {
                    await DrainJournalAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                finally
                {
                    Task? sessionEnd = _sessionEnd;
                    if (sessionEnd != null)
                    {
                        await sessionEnd.ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Task shutdown for {Conversation} failed.", ConversationId);
        }
        finally
        {
            // This runs even after a logged failure. The loop retries every second with no limit,
            // so disposal does not finish until StopOwnedShells succeeds.
            var shells = _ownedShells;
            if (shells != null)
            {
                while (true)
                {
                    try
                    {
                        await Task.Run(() => StopOwnedShells(shells)).ConfigureAwait(continueOnCapturedContext: false);
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Task {Conversation} still owns processes awaiting cleanup.", ConversationId);
                        await Task.Delay(TimeSpan.FromSeconds(1.0)).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
            }
            try
            {
                // The end hook runs only when an owner exists, the task is ready, the editor
                // runtime is not being replaced, and a hook session is open whenever one is
                // required.
                bool taskShutdownRequested = _taskOwner != null && _taskReady && !_replacingEditorRuntime && (!RequireOpenedHookSession || _hookSessionOpened);
                if (taskShutdownRequested)
                {
                    await Task.Run(() => MileVan.Hosting.Extensions.MileVanTurnHooks.SessionEndAsync(_services, ConversationId, "closed")).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Task shutdown hook for {Conversation} failed.", ConversationId);
            }
            finally
            {
                lock (_gate)
                {
                    _turnCts?.Dispose();
                    _turnCts = null;
                }
                // The owner is disposed and _closed is completed last. TrySetResult does not throw
                // if _closed was already completed.
                _taskOwner?.Dispose();
                _closed.TrySetResult();
            }
        }
    }
}
