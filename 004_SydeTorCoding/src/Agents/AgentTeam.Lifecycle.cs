/*
 * Loads the persisted agents once, adopting each record whose owner is no longer alive and marking
 * its unfinished work interrupted, then wakes waiters and listeners.
 */
namespace SydeTor.Coding.Agents;

public sealed partial class AgentTeam
{
    /// <summary>Loads and repairs the persisted agents. Idempotent and serialised.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_loaded)
            return;

        await _init.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-checked under the semaphore so a caller that waited behind a concurrent load
            // returns instead of loading the store a second time.
            if (_loaded)
                return;
            var loaded = await _store.LoadAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                foreach (var record in loaded)
                {
                    var current = record;
                    if (!OwnerAlive(record.Owner))
                    {
                        current = record with { Owner = _instance };
                        // Only live work is rewritten and saved; an adopted record already in a
                        // terminal state keeps its state and result.
                        if (record.State is AgentState.Queued or AgentState.Running)
                        {
                            current = current with
                            {
                                State = AgentState.Interrupted,
                                Activity = null,
                                Pending = Array.Empty<string>(),
                                UpdatedUtc = Now,
                                Error = "Lanverel Code stopped while this agent was working. Send it a message to continue.",
                                ResultDelivered = false,
                            };
                            SaveUnlocked(current);
                        }
                    }
                    // Records still owned by a live window are kept unchanged.
                    _records[current.Id] = current;
                }
                _loaded = true;
            }
        }
        finally
        {
            _init.Release();
        }

        Notify();
    }
}
