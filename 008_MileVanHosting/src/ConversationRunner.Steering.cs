/*
 * Queues a user correction as a steering turn that stops the active turn so the current task
 * continues with the update. The text is protected outside any lock. Then, under the queue control
 * gate, a steering entry is built from the job state and inserted at the head of the paused queue.
 * That entry comes from the arguments, or from an existing queued entry when queuedId names one.
 * The queue is persisted before the running turn's cancellation is requested. A turn sequence and
 * stop generation captured earlier reject the correction if the run moved on meanwhile. A failed
 * save restores the queue and the pause flag.
 */
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;

#pragma warning disable SWARMAGENT001
#pragma warning disable SWARMCODING003,SWARMCODING006

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    public async Task<bool> QueueSteeringAsync(string text, string? laneName = null, string? modelOverride = null,
            CodingPermissionMode permissionMode = CodingPermissionMode.Guided, bool? allowHandOff = null, string? queuedId = null, IReadOnlyList<CodingAttachment>? attachments = null)
        {
            using IDisposable? runtimeWork = RuntimeWork is null
                ? null
                : await RuntimeWork.EnterAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            long captured;
            lock (_gate)
            {
                // Corrections are accepted only while a job is running, no editor edit is active
                // and the runner is not disposed.
                if (_disposed || _editorEditRunId is not null || !_running || _jobRequest is null)
                {
                    return false;
                }
                // Captured so that a turn that ends while the prompt is being protected makes the
                // later recheck reject the correction.
                captured = _turnSequence;
            }

            string protectedText;
            bool coversMentionedFiles;
            // Protection may fail. Nothing has been queued yet, so only an error notice is raised.
            try
            {
                (protectedText, coversMentionedFiles) = await ProtectQueuedPromptAsync(text).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception)
            {
                AddNotice(NoticeKind.Error, "Could not protect the correction. Work was not interrupted.");
                Changed?.Invoke();
                return false;
            }
            // Serialises queue edits between callers. It is released in the finally block on every
            // exit path.
            await _queueControlGate.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            QueuedTurn? removed = null;
            QueuedTurn? queuedEntry = null;
            int removedAt = -1;
            bool pauseStartedHere = false;
            int observedStopGeneration = 0;
            lock (_gate)
            {
                // Counted up while this edit is in progress. The finally block counts it down even
                // on the early returns below.
                _queueMutations++;
            }
            try
            {
                lock (_gate)
                {
                    // Also rejects a second correction while one is already pending, and a goal
                    // run whose goal has been cleared.
                    if (_disposed || !_running || _jobRequest is null || _resumeSteering || _turnSequence != captured || (_runningGoal && _goal is null))
                    {
                        return false;
                    }

                    observedStopGeneration = _stopGeneration;
                    // Promoting an existing entry: its text, lane, model, mode and hand-off
                    // setting replace the arguments, and it leaves the queue. An unknown id
                    // returns false.
                    if (queuedId is not null)
                    {
                        removedAt = _queue.FindIndex(q => q.Id == queuedId);
                        if (removedAt < 0)
                        {
                            return false;
                        }

                        removed = _queue[removedAt];
                        protectedText = removed.Text;
                        laneName = removed.Lane;
                        modelOverride = removed.ModelOverride;
                        permissionMode = removed.Mode;
                        allowHandOff = removed.AllowHandOff;
                        _queue.RemoveAt(removedAt);
                    }

                    // The prior pause state is kept so that a failed save can restore it.
                    pauseStartedHere = _queuePaused;
                    _queuePaused = true;
                    // The explicit-mode flag is true for any mode other than the enum default.
                    // Attachments are the job's plus the promoted entry's (or else the passed
                    // ones), deduplicated by id with the first occurrence kept.
                    QueuedTurn queuedTurn = new QueuedTurn(
                        protectedText,
                        laneName,
                        permissionMode != default,
                        allowHandOff)
                    {
                        PermissionMode = CodingPermissionPolicy.Name(permissionMode),
                        ModelOverride = modelOverride,
                        IsSteering = true,
                        OriginalTask = _jobRequest,
                        LocalInferenceOnly = coversMentionedFiles || _jobLocalInferenceOnly || removed?.LocalInferenceOnly == true,
                        Continuation = (_jobContinuation ?? new CodingContinuationContext(_jobRequest, Array.Empty<string>())).WithUpdate(protectedText),
                        GoalId = _runningGoal ? _goal?.Id : null,
                        Attachments = _jobAttachments.Concat(removed?.Attachments ?? attachments ?? Array.Empty<CodingAttachment>()).DistinctBy((CodingAttachment a) => a.Id).ToArray()
                    };
                    queuedEntry = queuedTurn;
                    // Index 0 makes the correction the next entry taken.
                    _queue.Insert(0, queuedEntry);
                }
                // Saving before cancelling means a save failure reaches the catch block while the
                // active turn is still running.
                await PersistAsync().ConfigureAwait(continueOnCapturedContext: false);
                lock (_gate)
                {
                    // A stop during the save returns false and leaves the inserted entry and the
                    // pause in place.
                    if (_disposed || observedStopGeneration != _stopGeneration)
                    {
                        return false;
                    }
                    _resumeSteering = true;
                    _phase = "stopping before applying correction";
                    _turnCts?.Cancel();
                }
                AddNotice(NoticeKind.Info, "Continuing the current task with your update after the active turn stops. Saved tool results will be kept.");
                return true;
            }
            catch (Exception)
            {
                // For example, removedAt 3 with only two entries left reinserts the promoted entry
                // at index 2.
                lock (_gate)
                {
                    if (queuedEntry is not null)
                    {
                        _queue.Remove(queuedEntry);
                    }

                    if (removed is not null)
                    {
                        _queue.Insert(Math.Min(removedAt, _queue.Count), removed);
                    }

                    _queuePaused = pauseStartedHere;
                }
                AddNotice(NoticeKind.Error, "Could not save the correction. Work was not interrupted.");
                return false;
            }
            finally
            {
                // Runs after every return, then tries to start the next queued entry.
                lock (_gate)
                {
                    _queueMutations--;
                }
                _queueControlGate.Release();
                Changed?.Invoke();
                StartNextQueued();
            }
        }
}
