/*
 * Gives the host outbound access to a SwarmSpan service on the same machine for listing peers,
 * dispatching and tracking work, moving files, messaging and screen commands. Each peer operation
 * maps to one HTTP route and goes through Send. Send rereads the control-token file on every call
 * to learn the loopback port and bearer token, then exchanges JSON. Setup problems, failing status
 * codes, error-only bodies, timeouts and unreadable JSON all surface as InvalidOperationException
 * with guidance for the operator. FindToken picks the token file's location, and the class
 * disposes the HttpClient it was given.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SydeTor.Coding.Peers;

namespace MileVan.Hosting.Peers;

/// <summary>Outbound pairful authority: SwarmSpan listens only on loopback; this side stays outbound and uses its local token.</summary>
public sealed class SwarmSpanPeerBridge(HttpClient http, Func<string?> tokenPath)
    : IPeerWorkBridge, IPeerFileBridge, IPeerCollaborationBridge, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The same options serialize
    /// request bodies and read both the token file and responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared message for every failure to locate, read or validate the control token, so each
    /// setup problem points the operator at the same remedy.
    /// </summary>
    private const string Setup = "Start SwarmSpan on this computer and enable its MCP bridge. Pair the devices in SwarmSpan. If installed in a custom location, set Peers:SwarmSpanDataDirectory.";

    public Task<IReadOnlyList<PeerIdentity>> ListPeersAsync(CancellationToken ct) => GetList<PeerIdentity>("/v1/peers", ct);
    public Task<PeerCapabilities> CapabilitiesAsync(string deviceId, CancellationToken ct) =>
        Send<PeerCapabilities>(HttpMethod.Post, "/v1/remote/agent-capabilities", new { deviceId }, ct);
    public Task<PeerWorkHandle> AssignAsync(PeerAssignment assignment, CancellationToken ct) =>
        Send<PeerWorkHandle>(HttpMethod.Post, "/v1/work/assign", assignment, ct);
    public Task<IReadOnlyList<PeerWork>> ListWorkAsync(CancellationToken ct) => GetList<PeerWork>("/v1/work", ct);
    public Task<PeerWork> WorkAsync(string workId, CancellationToken ct) =>
        Send<PeerWork>(HttpMethod.Get, WorkPath(workId), null, ct);
    public Task<PeerWork> WaitAsync(string workId, long since, int timeoutSeconds, CancellationToken ct) =>
        Send<PeerWork>(HttpMethod.Get, $"{WorkPath(workId)}/wait?since={since}&timeout={Math.Clamp(timeoutSeconds, 1, 50)}", null, ct);
    public Task<PeerWork> CancelAsync(string workId, CancellationToken ct) =>
        Send<PeerWork>(HttpMethod.Post, WorkPath(workId) + "/cancel", new { }, ct);

    public Task<JsonElement> FilesAsync(string peer, string path, CancellationToken ct) =>
        Send<JsonElement>(HttpMethod.Post, "/v1/remote/list", new { peer, path }, ct);
    public Task<JsonElement> SendFileAsync(string peer, string localPath, CancellationToken ct) =>
        Send<JsonElement>(HttpMethod.Post, "/v1/send", new { peer, localPath }, ct);
    public Task<JsonElement> PullFileAsync(string peer, string remotePath, string localDest, CancellationToken ct) =>
        Send<JsonElement>(HttpMethod.Post, "/v1/pull", new { peer, remotePath, localDest }, ct);
    public Task<JsonElement> TransferAsync(string transferId, CancellationToken ct) =>
        Send<JsonElement>(HttpMethod.Get, "/v1/transfers/" + Uri.EscapeDataString(transferId), null, ct);
    public Task<JsonElement> SendMessageAsync(string peer, string threadId, string text, CancellationToken ct) =>
        Send<JsonElement>(HttpMethod.Post, "/v1/messages", new { peer, threadId, text }, ct);
    public Task<JsonElement> MessagesAsync(string threadId, long since, CancellationToken ct) =>
        Send<JsonElement>(HttpMethod.Get, "/v1/messages?threadId=" + Uri.EscapeDataString(threadId) + "&since=" + since, null, ct);
    public Task<JsonElement> ScreenAsync(string peer, string command, CancellationToken ct) =>
        Send<JsonElement>(HttpMethod.Post, "/v1/screen", new { peer, command }, ct);

    /// <summary>
    /// Escaping the id keeps a slash or query character inside it from changing which route is
    /// called.
    /// </summary>
    private static string WorkPath(string id) => "/v1/work/" + Uri.EscapeDataString(id);

    /// <summary>
    /// Reads the response as a List and returns it through the read-only interface that callers
    /// see.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetList<T>(string path, CancellationToken ct) =>
        await Send<List<T>>(HttpMethod.Get, path, null, ct).ConfigureAwait(false);

    /// <summary>
    /// The token is not cached; each call reads the file again, so a restarted SwarmSpan with a new
    /// port or token is picked up on the next request.
    /// </summary>
    internal async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        ControlToken grant;
        try
        {
            // A null path from the resolver means no token file was found, and it is reported the
            // same way as an unreadable one.
            var p = tokenPath() ?? throw new InvalidOperationException(Setup);
            grant = JsonSerializer.Deserialize<ControlToken>(await File.ReadAllTextAsync(p, ct).ConfigureAwait(false), Json)!;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        { throw new InvalidOperationException(Setup); }
        // Rejects a token file that parsed but holds no usable data, such as a literal null, a
        // port outside 1..65535, or a blank token.
        if (grant is null || grant.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(grant.Token))
            throw new InvalidOperationException(Setup);
        using var request = new HttpRequestMessage(method, $"http://127.0.0.1:{grant.Port}{path}");
        request.Headers.Authorization = new("Bearer", grant.Token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        // The linked source adds a 60-second limit while still honoring the caller's token. The
        // later catch tells the two apart by checking only the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        try
        {
            using var response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(
                $"SwarmSpan returned HTTP {(int)response.StatusCode}. Check its diagnostics; for a dispatch, inspect peers.work before retrying.");
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false), default, timeout.Token).ConfigureAwait(false);
            // A body whose only property is a string "error" is treated as a rejection. An object
            // that has "error" alongside other fields still deserializes normally.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var detail) &&
                detail.ValueKind == JsonValueKind.String && document.RootElement.EnumerateObject().Count() == 1)
                throw new InvalidOperationException("SwarmSpan rejected the operation. Inspect its diagnostics and peers.work before retrying work.");
            var result = document.RootElement.Deserialize<T>(Json);
            // A JSON null body deserializes to null for reference types and is rejected rather
            // than returned.
            if (result is null) throw new InvalidOperationException("SwarmSpan returned an empty response.");
            return result;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new InvalidOperationException("SwarmSpan timed out. A dispatched task may still be running; inspect peers.work before retrying."); }
        catch (JsonException) { throw new InvalidOperationException("SwarmSpan returned an incompatible response. Update SwarmSpan and inspect peers.work before retrying work."); }
    }

    public void Dispose() => http.Dispose();
    /// <summary>
    /// With no directory given, the three standard per-user locations are probed in order and the
    /// first existing file wins, or null if none exists. A configured directory is returned without
    /// checking that the file exists.
    /// </summary>
    internal static string? FindToken(string? directory = null) => string.IsNullOrWhiteSpace(directory)
        ? new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "SwarmSpan", "control-token.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SwarmSpan", "control-token.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "SwarmSpan", "control-token.json")
        }.FirstOrDefault(File.Exists)
        : Path.Combine(Path.GetFullPath(directory), "control-token.json");

    /// <summary>
    /// Shape of control-token.json, matched case-insensitively through the web options.
    /// </summary>
    private sealed record ControlToken(string Token, int Port);
}
