/*
 * Applies saved runtime settings to the live workspace once no work is active or queued, holding
 * the workspace gate while it does. A reload attempt is registered on the deferred-change tracker.
 * The workspace reload then runs through callbacks that obtain a change lease, reload the editor
 * owners, reattach the previous agent host and copy the committed memory options. The tracker's
 * Finish result decides whether another pending reload follows. Failures go to LastError and are
 * announced through Changed, and a successful reload with nothing pending resumes runtime goals.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting.Agents;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;
using SydeTor.PersonalMemory;

namespace MileVan.App.Services;

public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    public Task ReloadSettingsAsync()
    {
        // The attempt is registered before the lambda runs, and the outer finally always hands it
        // back to Finish.
        SydeTor.Coding.DeferredRuntimeChange.Attempt attempt = _settingsReload.Start();
        Func<Task> reload = async () =>
        {
            bool applied = false, failed = false;
            try
            {
                try
                {
                    await _workspaceGate.WaitAsync(_learningLifetime.Token).ConfigureAwait(false);
                    try
                    {
                        // Returning here leaves applied and failed both false, so Finish still
                        // runs and Changed fires, but NotifySetupChanged does not.
                        if (HasActiveOrQueuedWork)
                        {
                            return;
                        }
                        // The revision read under the gate is passed to TryBeginChange, which ties
                        // the change lease to the state observed here.
                        long revision = _runtimeWork.Revision;
                        // The current host is captured before the reload so the third callback can
                        // attach it again.
                        MileVan.Hosting.Agents.MileVanAgentHost? previousHost = Workspace?.Services.GetService<MileVan.Hosting.Agents.MileVanAgentHost>();
                        SydeTor.Coding.RuntimeWorkAdmission.ChangeLease? change = null;
                        applied = await Workspaces.ReloadWhenIdleAsync(() =>
                        {
                            // A lease is kept only when the state is not disposing and no work is
                            // active or queued. Otherwise it is disposed at once and null is
                            // returned.
                            SydeTor.Coding.RuntimeWorkAdmission.ChangeLease? lease = _runtimeWork.TryBeginChange(revision);
                            if (lease is null) { return null; }
                            // Storing the lease in change lets the owner-reload callback use it
                            // with the null-forgiving operator.
                            if (!_disposing && !HasActiveOrQueuedWork) { return change = lease; }
                            lease.Dispose();
                            return null;
                        }, () => EditorOwners.ReloadAsync(change!, CloseRunnersAsync, _learningLifetime.Token), () =>
                        {
                            if (previousHost is not null) { Agents.AttachHost(previousHost); }
                        }, committed =>
                        {
                            // The committed values are copied one property at a time into the
                            // existing MemoryOptions object, so that object is kept rather than
                            // replaced.
                            PersonalMemoryOptions options = committed.MemoryOptions;
                            MemoryOptions.Enabled = options.Enabled;
                            MemoryOptions.FunctionType = options.FunctionType;
                            MemoryOptions.PrivacyClass = options.PrivacyClass;
                            MemoryOptions.RouteProvider = options.RouteProvider;
                            MemoryOptions.RouteModel = options.RouteModel;
                            MemoryOptions.Admission = options.Admission;
                            MemoryOptions.Digest = options.Digest;
                            MemoryOptions.Consolidation = options.Consolidation;
                            MemoryOptions.Recall = options.Recall;
                            LastError = null;
                            // Setting applied inside the commit callback keeps it true even if a
                            // later cleanup step throws.
                            applied = true;
                        }, _learningLifetime.Token, () => EditorOwners.HasOwners).ConfigureAwait(false);
                        if (applied)
                        {
                            LastError = null;
                            DesktopHost.LogToFile("Saved runtime settings applied after active work finished.");
                        }
                    }
                    finally
                    {
                        _workspaceGate.Release();
                    }
                }
                catch (OperationCanceledException) when (!applied)
                {
                }
                catch (Exception exception)
                {
                    // An exception after the commit counts as a cleanup problem, not a failed
                    // reload.
                    failed = !applied;
                    LastError = applied
                        ? $"Settings applied, but cleanup of the previous workspace failed: {exception.Message}"
                        : $"Settings were saved, but the workspace could not reload: {exception.Message}";
                    Changed?.Invoke();
                }
            }
            finally
            {
                // Finish reports whether another settings change arrived while this attempt ran.
                bool more = _settingsReload.Finish(attempt, applied, failed);
                if (applied || failed)
                {
                    NotifySetupChanged();
                }
                Changed?.Invoke();
                if (more)
                {
                    ApplyPendingSettings();
                }
                // Goals resume only after a successful reload that has no further reload queued
                // behind it.
                if (applied && !_settingsReload.IsPending)
                {
                    try
                    {
                        await ContinueRuntimeGoalsAsync().ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (_disposing)
                    {
                    }
                    catch (Exception exception)
                    {
                        LastError = $"Settings applied, but the saved goal could not continue: {exception.Message}";
                        Changed?.Invoke();
                    }
                }
            }
        };
        return reload();
    }
}
