using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SydeTor.Secrets;

/// <summary>
/// Key store for hosts with neither Windows DPAPI nor the macOS keychain: a random key-encryption
/// key kept in a file in the user's profile folder, readable and writable by its owner only (mode
/// 0600, in a 0700 folder). Data-encryption keys are wrapped under it with AES-GCM. File
/// permissions are its only protection.
/// </summary>
public sealed class FileKeyStore : IOsKeyStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[]? _key;

    /// <summary>Opens, or creates, the key file <c>keystore.key</c> in <paramref name="directory"/>.</summary>
    public FileKeyStore(string directory, ILogger? logger = null)
    {
        KeyPath = Path.Combine(directory, "keystore.key");
        try
        {
            _key = LoadOrCreate(directory, KeyPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            (logger ?? NullLogger.Instance).LogWarning(ex, "The key file {Path} cannot be used; secrets will not be encrypted.", KeyPath);
        }
    }

    /// <summary>Where the key-encryption key is kept.</summary>
    public string KeyPath { get; }

    /// <inheritdoc />
    public bool IsAvailable => _key is not null;

    /// <inheritdoc />
    public string ProviderId => "file";

    /// <inheritdoc />
    public byte[] WrapKey(byte[] plaintextKey)
    {
        var key = _key ?? throw new InvalidOperationException("The key file is not available.");
        var wrapped = new byte[NonceSize + TagSize + plaintextKey.Length];
        RandomNumberGenerator.Fill(wrapped.AsSpan(0, NonceSize));
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(wrapped.AsSpan(0, NonceSize), plaintextKey, wrapped.AsSpan(NonceSize + TagSize), wrapped.AsSpan(NonceSize, TagSize));
        return wrapped;
    }

    /// <inheritdoc />
    public byte[] UnwrapKey(byte[] wrappedKey)
    {
        var key = _key ?? throw new InvalidOperationException("The key file is not available.");
        if (wrappedKey.Length < NonceSize + TagSize) throw new CryptographicException("The wrapped key is truncated.");
        var plain = new byte[wrappedKey.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(wrappedKey.AsSpan(0, NonceSize), wrappedKey.AsSpan(NonceSize + TagSize), wrappedKey.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] LoadOrCreate(string directory, string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        else
        {
            Directory.CreateDirectory(directory);
        }

        if (!File.Exists(path))
        {
            var fresh = RandomNumberGenerator.GetBytes(32);
            try
            {
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using var stream = new FileStream(path, options);
                stream.Write(fresh);
                stream.Flush(flushToDisk: true);
                return fresh;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process created it first: read theirs.
            }
        }

        var key = File.ReadAllBytes(path);
        return key.Length == 32 ? key : throw new InvalidDataException($"The key file {path} does not hold a 256-bit key.");
    }
}
