/*
 * Provides the OS key-store operations by asking a broker process over a Unix domain socket. Each
 * status read, wrap and unwrap opens a new connection, checks the peer with the caller's policy,
 * writes one line and reads one reply. Keys travel as Base64, and any failure surfaces as
 * InvalidOperationException, which the status check turns into "unavailable".
 */
using System.Net.Sockets;

namespace SydeTor.Secrets;

/// <summary>
/// A key store borrowed from the process that owns the OS key store, through its
/// <see cref="KeyStoreBrokerServer"/> in the profile folder. Unavailable while no broker that
/// <c>serverPolicy</c> accepts is running.
/// </summary>
public sealed class BrokeredKeyStore : IOsKeyStore, IOsKeyStoreStatus
{
    private readonly string _rootDirectory;
    /// <summary>
    /// The policy is given the connected socket and the endpoint before anything is written, so a
    /// rejected peer never receives the request.
    /// </summary>
    private readonly Func<Socket, KeyStoreBrokerEndpoint, bool> _serverPolicy;

    /// <summary>Initializes a new instance of the <see cref="BrokeredKeyStore"/> class.</summary>
    public BrokeredKeyStore(string rootDirectory, Func<Socket, KeyStoreBrokerEndpoint, bool> serverPolicy)
    {
        _rootDirectory = rootDirectory;
        _serverPolicy = serverPolicy;
    }

    /// <inheritdoc />
    public bool IsAvailable => Status() is { Available: true };

    /// <inheritdoc />
    public string ProviderId => Status()?.Provider ?? "broker";

    /// <inheritdoc />
    public OsKeyStoreUnavailableReason UnavailableReason => IsAvailable ? OsKeyStoreUnavailableReason.None : OsKeyStoreUnavailableReason.Unavailable;

    /// <inheritdoc />
    public byte[] WrapKey(byte[] plaintextKey) => Convert.FromBase64String(Request("WRAP " + Convert.ToBase64String(plaintextKey)));

    /// <inheritdoc />
    public byte[] UnwrapKey(byte[] wrappedKey) => Convert.FromBase64String(Request("UNWRAP " + Convert.ToBase64String(wrappedKey)));

    /// <summary>
    /// IsAvailable, ProviderId and UnavailableReason each call this, so each is one round trip. The
    /// reply "1 name" gives (true, "name"), and "0" gives (false, "broker").
    /// </summary>
    private (bool Available, string Provider)? Status()
    {
        try
        {
            var parts = Request("STATUS").Split(' ', 2);
            return (parts[0] == "1", parts.Length > 1 ? parts[1] : "broker");
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private string Request(string line)
    {
        // The endpoint is read from the profile folder on every request, so a broker that has
        // restarted is found again.
        var endpoint = KeyStoreBrokerProtocol.ReadEndpoint(_rootDirectory)
            ?? throw new InvalidOperationException("No key-store broker is running.");
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(endpoint.SocketPath));
            if (!_serverPolicy(socket, endpoint)) throw new InvalidOperationException("The key-store broker is not the expected process.");
            using var stream = new NetworkStream(socket, ownsSocket: false);
            KeyStoreBrokerProtocol.WriteLineAsync(stream, line, CancellationToken.None).GetAwaiter().GetResult();
            var answer = KeyStoreBrokerProtocol.ReadLineAsync(stream, CancellationToken.None).GetAwaiter().GetResult();
            // A reply of "OK abc" returns "abc"; any other reply, or no reply at all, throws.
            return answer is not null && answer.StartsWith("OK ", StringComparison.Ordinal)
                ? answer[3..]
                : throw new InvalidOperationException("The key-store broker refused the request: " + (answer ?? "no answer"));
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            // Socket and IO errors are rethrown as InvalidOperationException, the one failure type
            // that Status catches.
            throw new InvalidOperationException("The key-store broker cannot be reached.", ex);
        }
    }
}
