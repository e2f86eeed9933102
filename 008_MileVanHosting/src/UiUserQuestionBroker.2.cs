using System.Collections.Concurrent;
using System.Text.Json;
using MileVan.Hosting.Heartbeats;
using MileVan.Hosting.Missions;
using MileVan.Hosting.Orchestration;
using MileVan.Hosting.SessionGit;
using MileVan.Hosting.TekiOneSetter;
using MileVan.Hosting.Tui;
using MileVan.Hosting.Web;
using MileVan.Hosting.Workspaces;
using SydeTor.Agent;
using SydeTor.Coding;
using SydeTor.Coding.Caveman;
using SydeTor.Coding.Compliance;
using SydeTor.Coding.Interaction;
using SydeTor.Coding.Repositories;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Sandbox;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Tools;
using SydeTor.Missions;
using SydeTor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Coding.Tools.Workspace;

namespace MileVan.Hosting;

/// <summary>
/// The interactive embodiment of <see cref="IUserQuestionBroker"/> the TUI and web console both use. An agent's
/// <c>AskAsync</c> parks its request here under a fresh id and blocks; a surface subscribed via
/// <see cref="Subscribe"/> sees it as a <see cref="PendingUserQuestion"/> and calls back into
/// <see cref="Answer(string,SydeTor.Coding.Interaction.UserAnswer)"/> / <see cref="Decline"/> to release the
/// waiting agent with its reply. Several surfaces can be subscribed at once; the first to answer or decline
/// finishes the question and the rest simply stop seeing it, so the agent never waits on a surface that has
/// already moved on. Lives in <c>MileVan.Hosting</c> because a question is a host concern, not a coding-core
/// one: the agent loop asks through an interface without knowing there may be a TUI or a browser at the other
/// end (let alone more than one).
/// </summary>
public sealed class UiUserQuestionBroker : IUserQuestionBroker
{
    private readonly WorkspaceSessionCatalog? _sessions;
    /// <summary>
    /// Keyed by a fresh Guid per question, so two questions from the same conversation never
    /// collide; the conversation id is carried alongside only so ClearConversation can find them.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string ConversationId, TaskCompletionSource<UserAnswer> Tcs)> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference count per conversation rather than a flag, so overlapping Unattended scopes can't
    /// clear each other; a key is removed once its count would reach zero.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _unattended = new(StringComparer.Ordinal);
    /// <summary>
    /// Guarded by _gate; AskAsync copies it under the lock and invokes the copy outside it, so a
    /// callback that subscribes or unsubscribes can't deadlock or break the enumeration.
    /// </summary>
    private readonly List<Action<PendingUserQuestion>> _subscribers = [];
    private readonly object _gate = new();

    /// <param name="sessions">
    /// Optional lookup that lets a question auto-escalate to the coordinator once the wait stops being worth
    /// it: a child session has no human on its surface, so asking there is pure waiting. The TUI and web
    /// console both construct this with their open session catalog; tests and headless embeds can omit it,
    /// which leaves the broker on the original always-ask-a-human behavior.
    /// </param>
    public UiUserQuestionBroker(WorkspaceSessionCatalog? sessions = null)
    {
        _sessions = sessions;
    }

    /// <summary>The ids of every question still waiting on someone, in no particular order. Mostly a test seam.</summary>
    public IReadOnlyCollection<string> PendingRequestIds => [.. _pending.Keys];

    /// <summary>
    /// Subscribes <paramref name="onQuestion"/>, called once for each new question while the returned scope
    /// stays open. Unlike the old single handler there is no limit on how many can be subscribed, and
    /// disposing the scope stops further sends without affecting any answer already in flight.
    /// </summary>
    public IDisposable Subscribe(Action<PendingUserQuestion> onQuestion)
    {
        lock (_gate)
            _subscribers.Add(onQuestion);

        return new Unsubscriber(this, onQuestion);
    }

    /// <summary>
    /// Releases the agent waiting on <paramref name="requestId"/> with <paramref name="answer"/>. Returns false
    /// when no agent is waiting on that id, e.g. the surface was handling a question the agent had already
    /// moved on from.
    /// </summary>
    public bool Answer(string requestId, UserAnswer answer)
    {
        // Removing before completing is the point where surfaces race: only the caller whose
        // TryRemove succeeds gets to complete the source, so a second answer or a decline from
        // another surface returns false.
        if (!_pending.TryRemove(requestId, out var pending))
            return false;

        return pending.Tcs.TrySetResult(answer);
    }

    /// <summary>Shorthand for answering the freeform question in <paramref name="requestId"/>.</summary>
    public bool Answer(string requestId, string? text, IReadOnlyList<string>? selected)
        => Answer(requestId, UserAnswer.From(text, selected));

    /// <summary>Releases the agent waiting on <paramref name="requestId"/> with <see cref="UserAnswer.Declined"/>.</summary>
    public bool Decline(string requestId) => Answer(requestId, UserAnswer.Declined);

    /// <summary>
    /// Releases every question still parked against <paramref name="conversationId"/> with
    /// <see cref="UserAnswer.Declined"/>. Called when a session's runner is discarded mid-flight: re-issuing
    /// <see cref="OpenWorkSessionTools.RegisterForSession"/> while a turn is blocked on a question would
    /// otherwise leave those pending requests pointed at a driver the host is about to drop.
    /// </summary>
    public void ClearConversation(string conversationId)
    {
        // Iterates a snapshot because Decline removes from _pending while the loop runs; questions
        // asked after the snapshot is taken are left alone.
        foreach (var (requestId, pending) in _pending.ToArray())
            if (string.Equals(pending.ConversationId, conversationId, StringComparison.Ordinal))
                Decline(requestId);
    }

    /// <summary>
    /// Marks <paramref name="conversationId"/> unattended for as long as the returned scope stays open, so its
    /// questions go straight to <see cref="UserAnswer.NoOne"/> instead of waiting for a human. Calls may nest
    /// and overlap; the conversation stays unattended until every scope has been disposed.
    /// </summary>
    public IDisposable Unattended(string conversationId)
    {
        // Starts at 1 for a new key and otherwise increments atomically, so nested scopes opened
        // on different threads each add exactly one to the count.
        _unattended.AddOrUpdate(conversationId, 1, (_, count) => count + 1);
        return new UnattendedScope(this, conversationId);
    }

    /// <summary>True while at least one <see cref="Unattended"/> scope is open for <paramref name="conversationId"/>.</summary>
    public bool IsUnattended(string conversationId)
        => _unattended.TryGetValue(conversationId, out var count) && count > 0;

    /// <summary>
    /// Parks <paramref name="request"/> and waits for the next Answer/Decline, pushing the question to every
    /// currently-subscribed surface in the meantime. Quiet paths release the agent with
    /// <see cref="UserAnswer.NoOne"/> without any surface being involved: an unattended conversation (see
    /// <see cref="Unattended"/>), a child session with no human on its surface, and the case where no surface
    /// is subscribed or none could be told. Either way the request is gone before a surface ever sees it.
    /// </summary>
    public async Task<UserAnswer> AskAsync(UserQuestionRequest request, CancellationToken ct)
    {
        // Checked up front so a token that is already cancelled throws before any catalog lookup
        // or subscriber callback runs.
        ct.ThrowIfCancellationRequested();
        if (IsUnattended(request.ConversationId))
            return UserAnswer.NoOne;

        if (_sessions is not null)
        {
            WorkspaceSessionInfo? session = null;
            try
            {
                // A null result here, for an id the catalog doesn't know, counts as a root session
                // and carries on to the surfaces.
                session = await _sessions.GetAsync(request.ConversationId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // a catalog blowup is not worth failing the agent's question over; fall through to asking
            }

            // A fork child never reaches a surface: it is answered NoOne at once instead of
            // waiting on a screen no one watches.
            if (session?.ParentSessionId is not null)
                return UserAnswer.NoOne;
        }

        Action<PendingUserQuestion>[] audience;
        lock (_gate)
            audience = [.. _subscribers];

        if (audience.Length == 0)
            return UserAnswer.NoOne;

        var id = Guid.NewGuid().ToString("N");
        // Asynchronous continuations keep the agent's resumed code off the surface thread that
        // calls Answer, so a long agent step can't stall that surface's handler.
        var tcs = new TaskCompletionSource<UserAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stored before any subscriber is told, so a surface that answers synchronously inside its
        // callback still finds the entry.
        _pending[id] = (request.ConversationId, tcs);

        var pending = new PendingUserQuestion(id, request.ConversationId, request);
        var notified = 0;
        foreach (var subscriber in audience)
        {
            try
            {
                subscriber(pending);
                notified++;
            }
            catch
            {
                // one misbehaving surface's callback shouldn't stop the rest from being told
            }
        }

        // Every callback threw, so no surface can answer; the entry is withdrawn so it doesn't
        // linger in PendingRequestIds and the agent isn't left waiting forever.
        if (notified == 0)
        {
            _pending.TryRemove(id, out _);
            return UserAnswer.NoOne;
        }

        // Registered only after the question is published. If cancellation wins the TryRemove
        // race, the agent gets a cancelled task and a later Answer returns false; if an answer has
        // already won, cancelling does nothing.
        using var registration = ct.Register(() =>
        {
            if (_pending.TryRemove(id, out var pending))
                pending.Tcs.TrySetCanceled(ct);
        });

        return await tcs.Task.ConfigureAwait(false);
    }

    private sealed class Unsubscriber(UiUserQuestionBroker owner, Action<PendingUserQuestion> handler) : IDisposable
    {
        public void Dispose()
        {
            lock (owner._gate)
                owner._subscribers.Remove(handler);
        }
    }

    private sealed class UnattendedScope(UiUserQuestionBroker owner, string conversationId) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Makes a second Dispose of the same scope a no-op, so one scope can never take off
            // more than the single count it added.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            // Compare-and-swap loop: a concurrent Unattended or Dispose between the read and the
            // write makes the conditional update fail, and the loop then rereads the count.
            while (true)
            {
                if (!owner._unattended.TryGetValue(conversationId, out var count))
                    return;

                // TryRemove with a key/value pair removes only while the count is still the one
                // just read, so an increment that lands in between is not lost.
                var success = count <= 1
                    ? owner._unattended.TryRemove(new KeyValuePair<string, int>(conversationId, count))
                    : owner._unattended.TryUpdate(conversationId, count - 1, count);

                if (success)
                    return;
            }
        }
    }
}
