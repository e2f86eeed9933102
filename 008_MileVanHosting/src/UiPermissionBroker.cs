/*
 * Lets a tool's permission request wait on a connected UI's answer, or settles it at once from
 * AutoApprove or an earlier conversation grant. RequestAsync stores a completion source under a
 * fresh id and sends a description of the request to a snapshot of the subscribers. It then waits
 * until TryRespond or cancellation removes that id and completes the source. An approval with
 * Conversation scope records grant keys for the session; IsGranted checks them, and RevokeGrant
 * and ClearConversation remove them. The subscriber list and both grant maps are guarded by _gate,
 * while the pending maps are concurrent dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent;
using SydeTor.Agent.Runtime;
using SydeTor.Skills.Models;

namespace MileVan.Hosting;

/// <summary>
/// Runtime permission broker for the embedded desktop runtime.
///
/// A native tool asking for a controlled action (write a file, run a command)
/// gets a permission request. This broker publishes it to any connected UI
/// client and suspends the tool until the user answers or the call is
/// cancelled. Plain one-shot tasks have no client and are declined by default,
/// because auto-granting would turn "ask first" into a permissions bypass.
/// </summary>
public sealed class UiPermissionBroker : IPermissionBroker
{
    /// <summary>
    /// Presence here means the request is still open. Whoever removes the entry first (an answer or
    /// cancellation) is the only one that completes its waiter.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<(bool Approved, PermissionGrantScope Scope)>> _pending = new();
    /// <summary>
    /// Kept alongside the waiter so an answer can derive grant keys and IsPendingFor can check the
    /// session.
    /// </summary>
    private readonly ConcurrentDictionary<string, PermissionConsentRequest> _pendingRequests = new();
    private readonly List<Action<PendingPermissionRequest>> _subscribers = new();
    private readonly object _gate = new();
    /// <summary>
    /// Session id to the set of granted keys built by GrantKeys.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _grants = new(StringComparer.Ordinal);
    /// <summary>
    /// Records which keys each approved request added, so a single grant can be revoked without
    /// dropping keys another request still holds.
    /// </summary>
    private readonly Dictionary<string, (string Conversation, string[] Keys)> _grantsByRequest = new(StringComparer.Ordinal);

    public bool AutoApprove { get; set; }

    /// <summary>
    /// Copies the keys, so callers get a snapshot rather than a live view.
    /// </summary>
    public IReadOnlyCollection<string> PendingRequestIds => _pending.Keys.ToList();

    /// <summary>Whether <paramref name="requestId"/> is still waiting for an answer and was asked for <paramref name="conversationId"/>.</summary>
    public bool IsPendingFor(string requestId, string conversationId) =>
        _pending.ContainsKey(requestId) && _pendingRequests.TryGetValue(requestId, out var request) && request.SessionId == conversationId;

    public IDisposable Subscribe(Action<PendingPermissionRequest> onRequest)
    {
        lock (_gate) _subscribers.Add(onRequest);
        return new Unsubscriber(this, onRequest);
    }

    public void Respond(string requestId, bool approved, PermissionGrantScope scope) => TryRespond(requestId, approved, scope);

    /// <summary>Answers a pending request; false when it is no longer pending (answered, cancelled or unknown).</summary>
    public bool TryRespond(string requestId, bool approved, PermissionGrantScope scope)
    {
        // Removing before anything else makes a repeated answer, or one racing cancellation,
        // return false instead of completing twice.
        if (!_pending.TryRemove(requestId, out var waiter)) return false;
        // Only an approval with Conversation scope and a non-blank session is remembered; Run
        // scope or a denial just completes the waiter.
        if (_pendingRequests.TryRemove(requestId, out var request) && approved && scope == PermissionGrantScope.Conversation && !string.IsNullOrWhiteSpace(request.SessionId))
        {
            var keys = GrantKeys(request);
            lock (_gate)
            {
                if (!_grants.TryGetValue(request.SessionId, out var set)) _grants[request.SessionId] = set = new(StringComparer.Ordinal);
                set.UnionWith(keys);
                _grantsByRequest[requestId] = (request.SessionId, keys);
            }
        }
        return waiter.TrySetResult((approved, scope));
    }

    public bool IsGranted(PermissionConsentRequest request)
    {
        // With no missing permissions, All would be vacuously true, so this guard keeps an empty
        // request from counting as granted.
        if (string.IsNullOrWhiteSpace(request.SessionId) || request.MissingPermissions.Count == 0) return false;
        lock (_gate)
            return _grants.TryGetValue(request.SessionId, out var set) && GrantKeys(request).All(set.Contains);
    }

    /// <summary>
    /// Revokes the conversation grant previously issued for the given request.
    /// </summary>
    public bool RevokeGrant(string requestId)
    {
        lock (_gate)
        {
            if (!_grantsByRequest.Remove(requestId, out var grant)) return false;
            if (_grants.TryGetValue(grant.Conversation, out var set))
            {
                var stillNeeded = _grantsByRequest.Values.Where(g => g.Conversation == grant.Conversation).SelectMany(g => g.Keys).ToHashSet(StringComparer.Ordinal);
                foreach (var key in grant.Keys)
                    if (!stillNeeded.Contains(key)) set.Remove(key);
                // The empty set is dropped so the conversation leaves no entry behind.
                if (set.Count == 0) _grants.Remove(grant.Conversation);
            }
            return true;
        }
    }

    /// <summary>
    /// Only grants are cleared; requests still waiting for an answer stay pending.
    /// </summary>
    public void ClearConversation(string conversationId)
    {
        lock (_gate)
        {
            _grants.Remove(conversationId);
            foreach (var key in _grantsByRequest.Where(g => g.Value.Conversation == conversationId).Select(g => g.Key).ToList())
                _grantsByRequest.Remove(key);
        }
    }

    public async Task<PermissionConsentResult> RequestAsync(
        PermissionConsentRequest request,
        CancellationToken ct = default)
    {
        // Auto-approval uses Run scope and records no grant.
        if (AutoApprove) return new PermissionConsentResult { Approved = true, Scope = PermissionGrantScope.Run };
        if (IsGranted(request)) return new PermissionConsentResult { Approved = true, Scope = PermissionGrantScope.Conversation, AlreadyGranted = true };

        var id = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously so the thread calling TryRespond does not go on to
        // resume the tool inline.
        var waiter = new TaskCompletionSource<(bool Approved, PermissionGrantScope Scope)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = waiter;
        _pendingRequests[id] = request;

        var dto = new PendingPermissionRequest(
            id,
            request.SkillId,
            request.SkillName,
            request.FunctionName,
            [.. request.MissingPermissions.Select(p => p.Name)],
            [.. request.MissingPermissions.Select(p => p.Level)],
            request.SessionId);

        Action<PendingPermissionRequest>[] subs;
        lock (_gate) subs = [.. _subscribers];
        // No UI is listening, so the request is declined and its entries removed rather than left
        // waiting forever.
        if (subs.Length == 0)
        {
            _pending.TryRemove(id, out _);
            _pendingRequests.TryRemove(id, out _);
            return new PermissionConsentResult { Approved = false, Scope = PermissionGrantScope.Run };
        }

        foreach (var sub in subs)
        {
            try { sub(dto); } catch { /* a broken UI handler must not break the agent */ }
        }

        // If TryRespond already claimed the id, this does nothing. Otherwise the await below
        // throws OperationCanceledException.
        using var reg = ct.Register(() =>
        {
            _pendingRequests.TryRemove(id, out _);
            if (_pending.TryRemove(id, out var w)) w.TrySetCanceled(ct);
        });

        var (approved, scope) = await waiter.Task.ConfigureAwait(false);
        return new PermissionConsentResult { Approved = approved, Scope = scope };
    }

    private static string[] GrantKeys(PermissionConsentRequest request) =>
        [.. request.MissingPermissions.Select(p => request.SkillId + "\u001F" + (string.IsNullOrWhiteSpace(p.PermissionId) ? p.Name : p.PermissionId)).Distinct(StringComparer.Ordinal)];

    private sealed class Unsubscriber : IDisposable
    {
        private UiPermissionBroker _owner;
        private Action<PendingPermissionRequest> _handler;
        public Unsubscriber(UiPermissionBroker owner, Action<PendingPermissionRequest> handler)
        {
            _owner = owner;
            _handler = handler;
        }
        /// <summary>
        /// Removes the handler under the same lock used when snapshotting subscribers.
        /// </summary>
        public void Dispose() { lock (_owner._gate) _owner._subscribers.Remove(_handler); }
    }
}
