/*
 * Keeps a map of in-progress memory turns keyed by conversation id, falling back to the turn id or
 * a fresh Guid. Begin also installs each turn as the ambient context, so code later in the same
 * async flow can find it. Resolve prefers that ambient context when it belongs to this scope and
 * the request's conversation, and otherwise looks in the map. Activity time and the dirty counter
 * are updated with Interlocked, so other threads can read them without locking.
 */
using System.Collections.Concurrent;
using SydeTor.Agent.Runtime;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>Tracks active private turns and exposes per-conversation exact user text.</summary>
public sealed class MileVanMemoryTurns : IPersonalMemoryTurnContextProvider
{
    readonly ConcurrentDictionary<string, MemoryTurnContext> _active = new(StringComparer.Ordinal);
    readonly TimeProvider _time;
    /// <summary>
    /// Ticks are held as a long so Interlocked can read and replace them atomically; they are UTC.
    /// </summary>
    long _dirtyGeneration, _lastActivityTicks;

    public MileVanMemoryTurns(MemoryScope scope, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _lastActivityTicks = (time ?? TimeProvider.System).GetUtcNow().UtcTicks;
        Scope = scope;
    }

    public MemoryScope Scope { get; }
    public int ActiveCount => _active.Count;
    public DateTimeOffset LastActivity => new(Interlocked.Read(ref _lastActivityTicks), TimeSpan.Zero);
    public long DirtyGeneration => Interlocked.Read(ref _dirtyGeneration);

    /// <summary>Invalidates a selected memory and restarts the idle-flush window.</summary>
    public void MarkDirty()
    {
        Interlocked.Increment(ref _dirtyGeneration);
        Touch();
    }

    /// <summary>Records activity that should delay housekeeping.</summary>
    public void Touch() => Interlocked.Exchange(ref _lastActivityTicks, _time.GetUtcNow().UtcTicks);

    public MemoryTurnContext Create(string? conversationId, bool temporary, string authenticatedUserMessage, string turnId)
        => new(Scope, temporary, authenticatedUserMessage, conversationId, turnId);

    public IDisposable Begin(MemoryTurnContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A second turn on the same conversation replaces the first in the map.
        var key = context.ConversationId ?? context.TurnId ?? Guid.NewGuid().ToString("N");
        _active[key] = context;
        Touch();
        var ambient = AmbientMemoryTurnContext.Begin(context);
        return new Registration(this, key, context, ambient);
    }

    public MemoryTurnContext? Resolve(ContextInjectionRequest? request)
    {
        var ambient = AmbientMemoryTurnContext.Current;
        if (request is null)
        {
            // Without a request, only an ambient turn from this same scope is returned.
            return ambient is not null && ambient.Scope == Scope ? ambient : null;
        }

        if (ambient is not null && ambient.Scope == Scope
            && string.Equals(ambient.ConversationId, request.ConversationId, StringComparison.Ordinal))
        {
            return ambient;
        }

        return _active.TryGetValue(request.ConversationId, out var active) ? active : null;
    }

    /// <summary>Threads the turn through the runtime's bridged continuation.</summary>
    public IDisposable? BeginBridgedCall(string conversationId)
        => _active.TryGetValue(conversationId, out var active)
            ? AmbientMemoryTurnContext.Begin(active)
            : null;

    sealed class Registration(MileVanMemoryTurns owner, string key, MemoryTurnContext context, IDisposable ambient)
        : IDisposable
    {
        int _disposed;

        public void Dispose()
        {
            // Makes Dispose idempotent, so a repeated call does not remove, touch or dispose
            // twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Removes the entry only if it still holds this context, so disposing an older
            // registration leaves a newer turn on the same key in place.
            owner._active.TryRemove(new KeyValuePair<string, MemoryTurnContext>(key, context));
            owner.Touch();
            ambient.Dispose();
        }
    }
}
