using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SydeTor.Secrets;

/// <summary>Where a running key-store broker listens, and which process it is (its endpoint file).</summary>
public sealed record KeyStoreBrokerEndpoint(string SocketPath, string ExecutablePath, int ProcessId);

/// <summary>
/// The key-store broker's wire protocol: one request line (<c>STATUS</c>, <c>WRAP base64</c>,
/// <c>UNWRAP base64</c>) and one answer line (<c>OK ...</c> or <c>ERR message</c>) over a Unix
/// socket in the profile folder, with the peer process checked on both ends.
/// </summary>
public static class KeyStoreBrokerProtocol
{
    /// <summary>The socket's file name in the profile folder.</summary>
    public const string SocketFileName = "keystore-broker.sock";

    /// <summary>The endpoint file's name in the profile folder.</summary>
    public const string EndpointFileName = "keystore-broker.json";

    /// <summary>The endpoint the broker of <paramref name="rootDirectory"/> wrote, or null when none runs.</summary>
    public static KeyStoreBrokerEndpoint? ReadEndpoint(string rootDirectory)
    {
        try
        {
            return JsonSerializer.Deserialize<KeyStoreBrokerEndpoint>(File.ReadAllText(Path.Combine(rootDirectory, EndpointFileName)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when the process at the other end of <paramref name="socket"/> runs
    /// <paramref name="executablePath"/> (compared as full paths, exactly) and, when given, has
    /// the process id <paramref name="processId"/>.
    /// </summary>
    public static bool IsPeerExecutable(Socket socket, string executablePath, int? processId = null)
    {
        var pid = PeerProcessId(socket);
        if (pid is null || processId is not null && pid != processId) return false;
        var peerPath = ExecutableOf(pid.Value);
        return peerPath is not null && string.Equals(Path.GetFullPath(peerPath), Path.GetFullPath(executablePath), StringComparison.Ordinal);
    }

    /// <summary>The process id of the peer of a connected Unix socket (SO_PEERCRED on Linux, LOCAL_PEERPID on macOS).</summary>
    public static int? PeerProcessId(Socket socket)
    {
        try
        {
            var buffer = new byte[12];
            if (OperatingSystem.IsLinux())
            {
                socket.GetRawSocketOption(1, 17, buffer);
                return BitConverter.ToInt32(buffer, 0);
            }
            if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
            {
                socket.GetRawSocketOption(0, 2, buffer.AsSpan(0, 4));
                return BitConverter.ToInt32(buffer, 0);
            }
        }
        catch (SocketException)
        {
        }
        return null;
    }

    private static string? ExecutableOf(int pid)
    {
        try
        {
            if (OperatingSystem.IsLinux()) return new FileInfo($"/proc/{pid}/exe").LinkTarget;
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            return process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    internal static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 64 * 1024)
        {
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0) return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
            if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(bytes.ToArray());
            bytes.Add(one[0]);
        }
        throw new InvalidDataException("The broker line is too long.");
    }

    internal static Task WriteLineAsync(Stream stream, string line, CancellationToken ct) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), ct).AsTask();
}
