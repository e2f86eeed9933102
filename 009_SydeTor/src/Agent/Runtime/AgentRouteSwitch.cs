namespace SydeTor.Agent.Runtime;

/// <summary>
/// The route switches asked for during one running turn. Each request is saved through
/// <paramref name="save"/> before it counts; <paramref name="changed"/> is told of every change.
/// When the turn ends, requests it never took up are closed.
/// </summary>
public sealed class AgentRouteSwitch(string turnId, Func<RouteSwitchReceipt, Task> save, Action changed)
{
    private readonly object _gate = new();
    private readonly List<RouteSwitchReceipt> _receipts = new();
    private bool _closed;

    /// <summary>The turn the switches are for.</summary>
    public string TurnId => turnId;

    /// <summary>Every request of the turn, oldest first, as it now stands.</summary>
    public IReadOnlyList<RouteSwitchReceipt> Receipts { get { lock (_gate) return _receipts.ToArray(); } }

    /// <summary>
    /// Saves a request to move the turn to <paramref name="laneName"/>'s <paramref name="model"/>. A
    /// repeated <paramref name="requestId"/> returns the saved receipt; a request after the turn ended
    /// is rejected; a newer request supersedes one still waiting. A failed save leaves a Failed receipt
    /// and rethrows.
    /// </summary>
    public async Task<RouteSwitchReceipt> RequestAsync(string requestId, string laneName, string? provider, string model)
    {
        RouteSwitchReceipt receipt;
        lock (_gate)
        {
            if (_receipts.FirstOrDefault(r => r.RequestId == requestId) is { } prior)
                return prior;
            if (_closed)
                return new RouteSwitchReceipt(turnId, requestId, laneName, provider, model,
                    RouteSwitchStatus.Rejected, "The turn has already ended.");
            for (var i = 0; i < _receipts.Count; i++)
                if (_receipts[i].Status == RouteSwitchStatus.Requested)
                    _receipts[i] = _receipts[i] with { Status = RouteSwitchStatus.Superseded, Reason = "A newer switch replaced it." };
            receipt = new RouteSwitchReceipt(turnId, requestId, laneName, provider, model, RouteSwitchStatus.Requested);
            _receipts.Add(receipt);
        }
        try
        {
            await save(receipt).ConfigureAwait(false);
        }
        catch
        {
            Replace(receipt, receipt with { Status = RouteSwitchStatus.Failed, Reason = "The switch could not be saved." });
            changed();
            throw;
        }
        changed();
        return receipt;
    }

    /// <summary>
    /// Ends the turn's switching: a request still waiting is Cancelled when the turn was stopped
    /// (<paramref name="discardPending"/>), otherwise Interrupted. Later requests are rejected.
    /// </summary>
    public void Close(bool discardPending)
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            for (var i = 0; i < _receipts.Count; i++)
                if (_receipts[i].Status is RouteSwitchStatus.Requested or RouteSwitchStatus.Accepted or RouteSwitchStatus.Queued)
                    _receipts[i] = _receipts[i] with
                    {
                        Status = discardPending ? RouteSwitchStatus.Cancelled : RouteSwitchStatus.Interrupted,
                        Reason = discardPending ? "The turn was stopped first." : "The turn ended first.",
                    };
        }
        changed();
    }

    private void Replace(RouteSwitchReceipt from, RouteSwitchReceipt to)
    {
        lock (_gate)
        {
            var index = _receipts.IndexOf(from);
            if (index >= 0) _receipts[index] = to;
        }
    }
}
