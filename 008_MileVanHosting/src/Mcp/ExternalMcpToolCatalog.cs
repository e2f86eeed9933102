/*
 * Starts the configured external MCP servers and publishes their tools into the capability
 * catalog. EnsurePublishedAsync picks the valid configured servers. Under a one-at-a-time
 * semaphore it connects each server that has no live connection or whose failure cooldown has
 * passed, then publishes that server's tools. Per-server state is kept in _servers and guarded by
 * locking that dictionary: the connection id, the failure time and message, and the published tool
 * ids. Connection-change events withdraw or republish tools, and IsCurrent checks against the same
 * state stop a replaced connection's tools from being published.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Abstractions;
using SydeTor.Coding;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;
using SydeTor.Missions;
using SydeTor.Secrets;

namespace MileVan.Hosting.Mcp;

public sealed class ExternalMcpToolCatalog : IDisposable
{
    /// <summary>
    /// StartupTimeout bounds the bearer lookup, the connect and the publication together.
    /// RetryAfter is the cooldown before a failed server is tried again.
    /// </summary>
    public static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(2);

    private readonly IOptions<CodingOptions> _options;
    private readonly IMcpConnectorManager _connectors;
    private readonly ICapabilityCatalog _catalog;
    private readonly ILogger<ExternalMcpToolCatalog> _logger;
    private readonly TimeProvider _clock;
    private readonly ISecretVault? _vault;
    /// <summary>
    /// Single-flight gate, so concurrent callers never start the same server twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keys are server names compared case-insensitively, matching the lookup in RepublishAsync.
    /// </summary>
    private readonly Dictionary<string, ServerState> _servers = new(StringComparer.OrdinalIgnoreCase);

    public ExternalMcpToolCatalog(IOptions<CodingOptions> options, IMcpConnectorManager connectors,
        ICapabilityCatalog catalog, ILogger<ExternalMcpToolCatalog> logger, ISecretVault? vault = null)
        : this(options, connectors, catalog, logger, TimeProvider.System, vault)
    { }

    internal ExternalMcpToolCatalog(IOptions<CodingOptions> options, IMcpConnectorManager connectors,
        ICapabilityCatalog catalog, ILogger<ExternalMcpToolCatalog> logger,
        TimeProvider clock, ISecretVault? vault = null)
    {
        _options = options; _connectors = connectors; _catalog = catalog;
        _logger = logger; _clock = clock; _vault = vault;
        // Paired with the unsubscribe in Dispose, so the manager stops calling back into a
        // disposed catalog.
        _connectors.ConnectionsChanged += OnConnectionsChanged;
    }

    /// <summary>
    /// Snapshot taken under the lock. Problem is null for servers that connected.
    /// </summary>
    public IReadOnlyList<(string Name, int Tools, string Problem)> Status()
    {
        lock (_servers)
            return _servers.Select(kv => (kv.Key, kv.Value.ToolIds.Count, kv.Value.Problem)).ToList();
    }

    public async Task EnsurePublishedAsync(CancellationToken ct = default)
    {
        var configured = _options.Value.NativeAgents.ExternalMcpServers
            .Where(s => s.IsConfigured && ExternalMcpServersFile.IsValidName(s.ServerName)).ToList();
        // Lock-only fast path that skips the semaphore when every configured server is connected
        // or still in its cooldown.
        if (configured.Count == 0 || AllCurrent(configured)) return;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // NeedsStart is checked again after the gate is taken, so servers started by a caller
            // that held the gate first are skipped. The remaining servers then start in parallel.
            await Task.WhenAll(configured.Where(NeedsStart).ToList().Select(server => StartAsync(server, ct))).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private bool AllCurrent(List<McpServerLaunch> configured)
    {
        lock (_servers) return configured.All(s => !NeedsStartLocked(s));
    }

    private bool NeedsStart(McpServerLaunch server)
    {
        lock (_servers) return NeedsStartLocked(server);
    }

    /// <summary>
    /// Must be called while holding the _servers lock.
    /// </summary>
    private bool NeedsStartLocked(McpServerLaunch server)
    {
        if (!_servers.TryGetValue(server.ServerName, out var state)) return true;
        if (state.ConnectionId is not null) return false;
        // A failed server waits out RetryAfter. For example, one that failed at 10:00 is skipped
        // at 10:01 (1 minute is less than 2) and started again at 10:02.
        return state.FailedAt is not { } failedAt || _clock.GetUtcNow() - failedAt >= RetryAfter;
    }

    private async Task StartAsync(McpServerLaunch server, CancellationToken ct)
    {
        var name = server.ServerName;
        // The budget covers the connect and the catalogue publication, so server
        // side protocol work cannot hold the single-flight gate indefinitely.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(ct);
        startup.CancelAfter(StartupTimeout);
        Guid? connectionId = null;
        string? bearer = null;
        try
        {
            bearer = server.Url is null
                ? null
                : await McpHttpLaunch.ResolveBearerAsync(server, _vault, startup.Token).ConfigureAwait(false);
            connectionId = await _connectors.ConnectAsync(new McpConnectorOptions
            {
                Name = name, TransportType = server.Url is null ? "stdio" : "streamable-http",
                Url = server.Url, ApiKey = bearer, Command = server.Command,
                Arguments = server.Arguments.ToArray(), EnvironmentVariables = new Dictionary<string, string>(server.Environment),
                CallTimeout = CallTimeout,
            }, startup.Token).ConfigureAwait(false);
            // State is committed before publishing, so a Removed or Restarted event during
            // publication matches this connection id and is detectable through IsCurrent.
            lock (_servers) _servers[name] = new ServerState { ConnectionId = connectionId };

            var ids = await McpCatalogProjection.PublishAsync(
                _catalog, _connectors, connectionId.Value, name, startup.Token, server.Trusted,
                () => IsCurrent(name, connectionId.Value)).ConfigureAwait(false);
            bool surfaced;
            lock (_servers)
            {
                // Publishing only records the tool ids if the entry still holds this connection.
                // An event may have replaced or removed it in the meantime.
                surfaced = _servers.TryGetValue(name, out var state) && state.ConnectionId == connectionId;
                if (surfaced) state!.ToolIds = ids;
            }
            if (!surfaced)
            {
                // The server went away while it was being surfaced: withdraw what was
                // published for this connection.
                McpCatalogProjection.Unpublish(_catalog, name, connectionId: connectionId);
                return;
            }
            _logger.LogInformation("External MCP server {Server} published {Count} tools", name, ids.Count);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutdown is not a server failure and must never look that way.
            await DisconnectQuietlyAsync(connectionId).ConfigureAwait(false);
            lock (_servers) _servers.Remove(name);
            McpCatalogProjection.Unpublish(_catalog, name, connectionId: connectionId);
            throw;
        }
        catch (Exception ex)
        {
            await DisconnectQuietlyAsync(connectionId).ConfigureAwait(false);
            // A connect failure can echo the transport configuration, including the
            // Authorization header. Published Problem strings are visible to every
            // conversation in scope, so a credential must never reach them.
            var problem = ex is OperationCanceledException
                ? $"did not start within {StartupTimeout.TotalSeconds:0} seconds"
                : RedactCredential(ex.Message, bearer);
            // Records the failure and starts the RetryAfter cooldown.
            lock (_servers) _servers[name] = new ServerState { FailedAt = _clock.GetUtcNow(), Problem = problem };
            McpCatalogProjection.Unpublish(_catalog, name, connectionId: connectionId);
            _logger.LogWarning("External MCP server {Server} is unavailable: {Problem}", name, problem);
        }
    }

    /// <summary>
    /// Removes the bearer in its raw, URI-escaped and UTF-8 Base64 forms. Distinct drops repeats;
    /// for example, "abc" escapes to itself, leaving just "abc" and "YWJj".
    /// </summary>
    private static string RedactCredential(string message, string? bearer)
    {
        if (string.IsNullOrEmpty(bearer)) return message;
        foreach (var form in new[] { bearer, Uri.EscapeDataString(bearer),
                                     Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(bearer)) }.Distinct())
            message = message.Replace(form, "[redacted]", StringComparison.Ordinal);
        return message;
    }

    private async Task DisconnectQuietlyAsync(Guid? connectionId)
    {
        // A failure before ConnectAsync returned leaves no connection to close.
        if (connectionId is not { } id) return;
        try { await _connectors.DisconnectAsync(id).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not disconnect MCP connection {Id}", id); }
    }

    private void OnConnectionsChanged(object? sender, McpConnectionChangedEventArgs e)
    {
        // Other change kinds are ignored.
        if (e.Kind is not (McpConnectionChangeKind.Removed or McpConnectionChangeKind.Updated or McpConnectionChangeKind.Restarted)) return;
        lock (_servers)
        {
            // Events for connections other than the one recorded for that name are ignored, such
            // as ones from a replaced connection.
            if (!_servers.TryGetValue(e.Name, out var known) || known.ConnectionId != e.ConnectionId) return;
            // A restarted connection is re-published rather than withdrawn; listing
            // its tools happens asynchronously.
            if (e.Kind == McpConnectionChangeKind.Restarted)
            {
                // Republishing runs off the event thread, because listing tools is asynchronous
                // and cannot happen inside the lock.
                _ = Task.Run(() => RepublishAsync(e.Name, e.ConnectionId));
                return;
            }
            // FailedAt is backdated by RetryAfter, so the elapsed time already equals the cooldown
            // and the next EnsurePublishedAsync restarts the server at once.
            _servers[e.Name] = new ServerState { FailedAt = _clock.GetUtcNow() - RetryAfter, Problem = "the server process stopped" };
        }
        McpCatalogProjection.Unpublish(_catalog, e.Name, connectionId: e.ConnectionId);
        // For Updated, the old connection is also disconnected without awaiting.
        if (e.Kind == McpConnectionChangeKind.Updated)
            _ = DisconnectQuietlyAsync(e.ConnectionId);
        _logger.LogWarning("External MCP server {Server} stopped; its tools were withdrawn until it restarts", e.Name);
    }

    private async Task RepublishAsync(string name, Guid connectionId)
    {
        try
        {
            // The trusted flag is looked up again from the current options, because the launch
            // settings are not stored in ServerState.
            var trusted = _options.Value.NativeAgents.ExternalMcpServers
                .Any(s => s.Trusted && string.Equals(s.ServerName, name, StringComparison.OrdinalIgnoreCase));
            var ids = await McpCatalogProjection.PublishAsync(_catalog, _connectors, connectionId, name,
                trusted: trusted, isCurrent: () => IsCurrent(name, connectionId)).ConfigureAwait(false);
            // The tool ids are kept only if this connection is still the recorded one. Failures
            // are logged, and the state is left as it was.
            lock (_servers)
                if (_servers.TryGetValue(name, out var state) && state.ConnectionId == connectionId)
                    state.ToolIds = ids;
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not refresh the tools of external MCP server {Server}", name); }
    }

    public void Dispose()
    {
        _connectors.ConnectionsChanged -= OnConnectionsChanged;
    }

    private bool IsCurrent(string name, Guid connectionId)
    {
        // The state is committed before the tools are listed, so a restart in
        // that window is detectable; publishing a dead connection's tools over a
        // connection that replaced it would leave them published with no change
        // event left to withdraw them.
        lock (_servers) return _servers.TryGetValue(name, out var state) && state.ConnectionId == connectionId;
    }

    /// <summary>
    /// Either ConnectionId is set (a live server) or FailedAt and Problem are set (a failed or
    /// stopped server). Each state change replaces the whole entry.
    /// </summary>
    private sealed class ServerState
    {
        public Guid? ConnectionId;
        public DateTimeOffset? FailedAt;
        public string? Problem;
        public IReadOnlyList<string> ToolIds = [];
    }
}
