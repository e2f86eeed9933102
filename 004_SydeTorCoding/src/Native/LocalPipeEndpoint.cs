using System.Buffers.Binary;

namespace SydeTor.Coding.Native;

/// <summary>
/// Names, checks and frames the current-user pipe a host serves on. On Windows the endpoint is a
/// pipe name; elsewhere it is a Unix socket path inside a private folder made for it. A frame is a
/// 4-byte little-endian length followed by that many bytes.
/// </summary>
internal static class LocalPipeEndpoint
{
    private const int TokenLength = 24;

    /// <summary>
    /// A fresh endpoint for <paramref name="prefix"/>, and the private folder holding it (null on
    /// Windows), which the owner deletes when done.
    /// </summary>
    public static (string Endpoint, string? PrivateDirectory) Create(string prefix)
    {
        var token = Guid.NewGuid().ToString("N")[..TokenLength];
        if (OperatingSystem.IsWindows())
            return (prefix + token, null);

        // Socket paths are short-limited (about 104 bytes on macOS), so the folder name is short.
        var directory = Path.Combine(Path.GetTempPath(), "mv" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(directory);
        File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return (Path.Combine(directory, prefix + token), directory);
    }

    /// <summary>
    /// Whether <paramref name="endpoint"/> has the shape <see cref="Create"/> gives: the prefix and a
    /// hex token, as a bare pipe name on Windows or as an absolute socket path elsewhere.
    /// </summary>
    public static bool IsValid(string? endpoint, string prefix)
    {
        if (string.IsNullOrEmpty(endpoint))
            return false;
        string name;
        if (OperatingSystem.IsWindows())
        {
            name = endpoint;
        }
        else
        {
            if (!Path.IsPathFullyQualified(endpoint) || endpoint.Contains("..", StringComparison.Ordinal))
                return false;
            name = Path.GetFileName(endpoint);
        }
        return name.Length == prefix.Length + TokenLength
            && name.StartsWith(prefix, StringComparison.Ordinal)
            && name[prefix.Length..].All(Uri.IsHexDigit);
    }

    /// <summary>Reads one frame; a frame over <paramref name="maxBytes"/> throws <see cref="InvalidDataException"/>.</summary>
    public static async Task<byte[]> ReadFrameAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > maxBytes)
            throw new InvalidDataException($"A frame of {length} bytes is over the {maxBytes}-byte limit.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return payload;
    }

    /// <summary>Writes one frame; a payload over <paramref name="maxBytes"/> throws <see cref="InvalidDataException"/>.</summary>
    public static async Task WriteFrameAsync(Stream stream, byte[] payload, int maxBytes, CancellationToken ct)
    {
        if (payload.Length > maxBytes)
            throw new InvalidDataException($"A frame of {payload.Length} bytes is over the {maxBytes}-byte limit.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(payload, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
