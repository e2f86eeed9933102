namespace SydeTor.Mcp.Core;

/// <summary>
/// Reusable sessions, kept per owner and per connection key. A session is lent to one user at a time
/// and comes back when its lease is disposed, unless it was retired. Retiring an owner closes its
/// idle sessions and retires the ones that are lent.
/// </summary>
public sealed class McpSessionPool<T> where T : class, IAsyncDisposable
{
    /// <summary>How long an unused session is kept.</summary>
    public static readonly TimeSpan IdleLifetime = TimeSpan.FromMinutes(5);

    private readonly Dictionary<(string Owner, string Key), Stack<(T Value, DateTimeOffset Since)>> _idle = [];
    private readonly HashSet<Lease> _lent = [];
    private readonly Lock _gate = new();

    /// <summary>An idle session of <paramref name="owner"/> under <paramref name="key"/>, or a new one from <paramref name="open"/>.</summary>
    public async ValueTask<Lease> AcquireAsync(string owner, string key, Func<CancellationToken, Task<T>> open, CancellationToken ct = default)
    {
        var expired = new List<T>();
        T? reused = null;
        lock (_gate)
        {
            if (_idle.TryGetValue((owner, key), out var stack))
            {
                while (reused is null && stack.TryPop(out var entry))
                {
                    if (DateTimeOffset.UtcNow - entry.Since < IdleLifetime) reused = entry.Value;
                    else expired.Add(entry.Value);
                }
                if (stack.Count == 0) _idle.Remove((owner, key));
            }
        }
        foreach (var old in expired) await old.DisposeAsync().ConfigureAwait(false);
        var lease = new Lease(this, owner, key, reused ?? await open(ct).ConfigureAwait(false));
        lock (_gate) _lent.Add(lease);
        return lease;
    }

    /// <summary>Closes the owner's idle sessions and retires its lent ones.</summary>
    public async Task RetireOwnerAsync(string owner)
    {
        List<T> closing;
        lock (_gate)
        {
            closing = _idle.Where(kv => kv.Key.Owner == owner).SelectMany(kv => kv.Value.Select(e => e.Value)).ToList();
            foreach (var key in _idle.Keys.Where(k => k.Owner == owner).ToList()) _idle.Remove(key);
            foreach (var lease in _lent.Where(l => l.Owner == owner)) lease.Retire();
        }
        foreach (var session in closing) await session.DisposeAsync().ConfigureAwait(false);
    }

    private async ValueTask ReturnAsync(Lease lease)
    {
        lock (_gate)
        {
            if (!_lent.Remove(lease)) return;
            if (!lease.Retired)
            {
                if (!_idle.TryGetValue((lease.Owner, lease.Key), out var stack)) _idle[(lease.Owner, lease.Key)] = stack = new();
                stack.Push((lease.Value, DateTimeOffset.UtcNow));
                return;
            }
        }
        await lease.Value.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>One lent session; disposing it gives it back.</summary>
    public sealed class Lease : IAsyncDisposable
    {
        private readonly McpSessionPool<T> _pool;

        internal Lease(McpSessionPool<T> pool, string owner, string key, T value)
        { _pool = pool; Owner = owner; Key = key; Value = value; }

        internal string Owner { get; }
        internal string Key { get; }
        internal bool Retired { get; private set; }

        /// <summary>The session.</summary>
        public T Value { get; }

        /// <summary>Closes the session when the lease ends instead of keeping it.</summary>
        public void Retire() => Retired = true;

        /// <summary>Gives the session back, or closes it when retired.</summary>
        public ValueTask DisposeAsync() => _pool.ReturnAsync(this);
    }
}
