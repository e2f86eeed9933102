/*
 * Serves status, wrap and unwrap requests for one key store over a Unix socket. StartAsync binds
 * the socket, narrows its mode on non-Windows hosts, writes the endpoint file with this process's
 * path and id, and starts an accept loop in the background. Each accepted connection runs on its
 * own task: the peer policy checks it first, then each request line gets one answer line until the
 * peer closes. DisposeAsync cancels the shared token, closes the listener to end the loop, waits
 * for the loop and removes both files.
 */
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SydeTor.Secrets;

/// <summary>
/// Lends this process's OS key store to a helper of the same user: listens on a Unix socket in the
/// profile folder, answers wrap and unwrap requests from peers that <c>peerPolicy</c> accepts, and
/// publishes its endpoint so the helper can check it is talking to this process.
/// </summary>
public sealed class KeyStoreBrokerServer : IAsyncDisposable
{
    private readonly IOsKeyStore _keyStore;
    private readonly string _rootDirectory;
    /// <summary>
    /// Called once per connection with the accepted socket, before any line is read; false closes
    /// the connection unanswered.
    /// </summary>
    private readonly Func<Socket, bool> _peerPolicy;
    private readonly ILogger<KeyStoreBrokerServer> _logger;
    /// <summary>
    /// One token shared by the accept loop and every connection it serves, so cancelling it in
    /// DisposeAsync stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Socket? _listener;
    private Task? _loop;

    /// <summary>Initializes a new instance of the <see cref="KeyStoreBrokerServer"/> class.</summary>
    public KeyStoreBrokerServer(IOsKeyStore keyStore, string rootDirectory, Func<Socket, bool> peerPolicy, ILogger<KeyStoreBrokerServer> logger)
    {
        _keyStore = keyStore;
        _rootDirectory = rootDirectory;
        _peerPolicy = peerPolicy;
        _logger = logger;
    }

    private string SocketPath => Path.Combine(_rootDirectory, KeyStoreBrokerProtocol.SocketFileName);
    private string EndpointPath => Path.Combine(_rootDirectory, KeyStoreBrokerProtocol.EndpointFileName);

    /// <summary>Starts listening and publishes the endpoint.</summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // A second call on a started server does nothing, so the socket is bound only once.
        if (_listener is not null) return Task.CompletedTask;
        Directory.CreateDirectory(_rootDirectory);
        // A socket file left from an earlier run would make Bind fail with the address in use, so
        // it is removed first; File.Delete does nothing when there is none.
        File.Delete(SocketPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
        // Bind is what creates the socket file, so its mode can only be narrowed to owner read and
        // write after it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(SocketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        listener.Listen(8);
        _listener = listener;
        // The endpoint is written only after Listen, so a client that reads it finds a socket
        // already accepting; an unknown process path is written as an empty string.
        var endpoint = new KeyStoreBrokerEndpoint(SocketPath, Environment.ProcessPath ?? "", Environment.ProcessId);
        File.WriteAllText(EndpointPath, JsonSerializer.Serialize(endpoint));
        _loop = Task.Run(() => AcceptLoopAsync(listener, _stop.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(Socket listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket client;
            try
            {
                // Cancellation and the listener's disposal in DisposeAsync both surface here as
                // exceptions, and either one ends the loop quietly.
                client = await listener.AcceptAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
            // Connections are not awaited, so a slow client does not hold up accepting others;
            // their tasks are not tracked, so DisposeAsync does not wait for them.
            _ = Task.Run(() => ServeAsync(client, ct), CancellationToken.None);
        }
    }

    private async Task ServeAsync(Socket client, CancellationToken ct)
    {
        using var socket = client;
        if (!_peerPolicy(socket))
        {
            _logger.LogWarning("A key-store broker connection from an unrecognised process was refused.");
            return;
        }
        await using var stream = new NetworkStream(socket, ownsSocket: false);
        try
        {
            // A null line means the peer closed; a line over the 64 KiB cap, a broken connection
            // or cancellation ends the connection through the catch below.
            while (await KeyStoreBrokerProtocol.ReadLineAsync(stream, ct).ConfigureAwait(false) is { } line)
            {
                await KeyStoreBrokerProtocol.WriteLineAsync(stream, Answer(line), ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException)
        {
        }
    }

    private string Answer(string line)
    {
        // For "UNWRAP abc=" the verb is "UNWRAP" and everything after the first space is the
        // base64 payload; STATUS ignores any text after it.
        var space = line.IndexOf(' ');
        var verb = space < 0 ? line : line[..space];
        try
        {
            return verb switch
            {
                "STATUS" => $"OK {(_keyStore.IsAvailable ? 1 : 0)} {_keyStore.ProviderId}",
                "WRAP" => "OK " + Convert.ToBase64String(_keyStore.WrapKey(Convert.FromBase64String(line[(space + 1)..]))),
                "UNWRAP" => "OK " + Convert.ToBase64String(_keyStore.UnwrapKey(Convert.FromBase64String(line[(space + 1)..]))),
                _ => "ERR unknown request",
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // Only the exception type's name is sent, such as "ERR FormatException" for a payload
            // that is not base64, so no message text crosses the socket.
            return "ERR " + ex.GetType().Name;
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the loop see the stop request; disposing the listener then makes a
        // pending AcceptAsync return.
        await _stop.CancelAsync().ConfigureAwait(false);
        _listener?.Dispose();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        // The files are removed only when StartAsync ran, since an unstarted server never wrote
        // them.
        if (_listener is not null)
        {
            File.Delete(EndpointPath);
            File.Delete(SocketPath);
        }
        _stop.Dispose();
    }
}
