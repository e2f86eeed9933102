using SydeTor.Coding.Permissions;
using SydeTor.Coding.Files;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner
{
    /// <summary>
    /// Queues a follow-up behind the running turn: its text protected like an edited queued prompt (local-only
    /// when the task requires it), saved with the queue before it counts as queued. A failed save takes it out
    /// again and pauses the queue; false when nothing was queued.
    /// </summary>
    public async Task<bool> EnqueueAsync(
        string text,
        string laneName,
        CodingPermissionMode permissionMode = CodingPermissionMode.Default,
        bool? allowHandOff = null,
        string? modelOverride = null,
        IReadOnlyList<CodingAttachment>? attachments = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        lock (_gate)
            if (_disposed) return false;

        (string Text, bool LocalInferenceOnly) protection;
        try { protection = await ProtectQueuedPromptAsync(text).ConfigureAwait(false); }
        catch (Exception)
        {
            AddNotice(NoticeKind.Error, "Could not protect credentials. Your follow-up was not queued. Retry or save credentials in Settings.");
            Changed?.Invoke();
            return false;
        }

        await _queueControlGate.WaitAsync().ConfigureAwait(false);
        // Raised before the item is added, so StartNextQueued cannot take it before its save succeeds.
        lock (_gate) _queueMutations++;
        try
        {
            QueuedTurn queued;
            lock (_gate)
            {
                if (_disposed) return false;
                queued = new QueuedTurn(protection.Text, laneName, permissionMode != CodingPermissionMode.Default, allowHandOff)
                {
                    PermissionMode = CodingPermissionPolicy.Name(permissionMode),
                    ModelOverride = modelOverride,
                    LocalInferenceOnly = protection.LocalInferenceOnly,
                    Attachments = attachments?.ToArray() ?? [],
                };
                _queue.Add(queued);
            }
            try { await PersistAsync().ConfigureAwait(false); }
            catch (Exception)
            {
                lock (_gate) { _queue.Remove(queued); _queuePaused = true; }
                AddNotice(NoticeKind.Error, "Could not save your follow-up. It was not queued. Check the data folder and retry.");
                return false;
            }
            return true;
        }
        finally
        {
            lock (_gate) _queueMutations--;
            _queueControlGate.Release();
            Changed?.Invoke();
            StartNextQueued();
        }
    }
}
