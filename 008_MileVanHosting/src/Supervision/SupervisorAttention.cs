/*
 * CheckAsync reads the state and derives an attention message from it at the current time. It
 * notifies when the hashed key for that message differs from the stored one, and removes the key
 * once no message remains. Each store write rechecks the condition inside UpdateAsync, so a state
 * that changed in the meantime is left alone.
 */
using SydeTor.Coding.Supervision;
using System.Security.Cryptography;
using System.Text;

namespace MileVan.Hosting.Supervision;

/// <summary>
/// Publishes one host-level notification for a supervision condition that
/// needs human action. Each distinct condition, keyed by the supervised goals
/// and the message, is notified once. The stored key clears when the
/// condition does.
/// </summary>
public sealed class SupervisorAttention
{
    private SupervisionStore store;
    private Func<string, CancellationToken, Task> notify;
    private Func<CancellationToken, Task>? clear;
    private TimeProvider time;
    public SupervisorAttention(SupervisionStore store, Func<string, CancellationToken, Task> notify,
        Func<CancellationToken, Task>? clear = null, TimeProvider? time = null)
    {
        this.store = store; this.notify = notify; this.clear = clear; this.time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Null means no condition currently needs attention.
    /// </summary>
    private string? Message(SupervisionState state) =>
        GoalSupervisionHealth.Attention(state, time.GetUtcNow());
    public async Task CheckAsync(CancellationToken ct = default)
    {
        var state = await store.ReadAsync(ct).ConfigureAwait(false);
        var message = Message(state);
        if (message is null)
        {
            if (state.AttentionNotifiedKey is not null)
            {
                // Clear runs before the key is erased; if it throws, the key stays and the next
                // check retries.
                if (clear is not null) await clear(ct).ConfigureAwait(false);
                // Keeps the key if a condition has reappeared since the read.
                await store.UpdateAsync(s => Message(s) is not null
                    ? null : s with { AttentionNotifiedKey = null }, ct)
                    .ConfigureAwait(false);
            }
            return;
        }
        var key = Key(state, message);
        // Same goals and same message as last time means this condition was already reported.
        if (state.AttentionNotifiedKey == key) return;
        // Notification happens before the key is stored, so a failed notify leaves no key and is
        // retried on the next check.
        await notify(message, ct).ConfigureAwait(false);
        // The key is stored only if the current state still yields the same key.
        await store.UpdateAsync(s => Message(s) is { } m && Key(s, m) == key
            ? s with { AttentionNotifiedKey = key } : null, ct).ConfigureAwait(false);
    }

    private static string Key(SupervisionState state, string message)
    {
        // Ids are sorted so goal order does not change the key; goals b and a hash as "a,b", a
        // newline, then the message.
        var identities = string.Join(",", state.Goals.Select(g => g.Id).Order());
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(identities + "\n" + message)));
    }
}
