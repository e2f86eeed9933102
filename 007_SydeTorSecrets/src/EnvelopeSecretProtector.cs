using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SydeTor.Secrets;

/// <summary>
/// Envelope encryption for secret values: each value is sealed with AES-GCM under a fresh
/// data-encryption key, and that key is wrapped by the OS key store and kept beside the
/// ciphertext. Where no OS key store is available the value is stored with a plaintext marker,
/// so it can be told apart and sealed once a key store is there.
/// </summary>
public sealed class EnvelopeSecretProtector : ISecretProtector
{
    /// <summary>The prefix of a value sealed under a wrapped key.</summary>
    public const string EncryptedPrefix = "env1:";

    /// <summary>The prefix of a value stored without encryption (no OS key store).</summary>
    public const string PlaintextPrefix = "plain:";

    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IOsKeyStore _keyStore;
    private readonly ILogger<EnvelopeSecretProtector> _logger;
    private int _warned;

    /// <summary>Initializes a new instance of the <see cref="EnvelopeSecretProtector"/> class.</summary>
    public EnvelopeSecretProtector(IOsKeyStore keyStore, ILogger<EnvelopeSecretProtector> logger)
    {
        _keyStore = keyStore;
        _logger = logger;
    }

    /// <summary>True when <paramref name="protectedValue"/> is held without encryption.</summary>
    public static bool IsPlaintext(string protectedValue) =>
        protectedValue.StartsWith(PlaintextPrefix, StringComparison.Ordinal);

    /// <inheritdoc />
    public string Protect(string value)
    {
        if (!_keyStore.IsAvailable)
        {
            if (Interlocked.Exchange(ref _warned, 1) == 0)
            {
                _logger.LogWarning("No OS key store ({Provider}) is available; secrets are stored with a plaintext marker.", _keyStore.ProviderId);
            }
            return PlaintextPrefix + value;
        }

        var key = RandomNumberGenerator.GetBytes(KeySize);
        try
        {
            var wrapped = _keyStore.WrapKey(key);
            var plain = Encoding.UTF8.GetBytes(value);
            var blob = new byte[2 + wrapped.Length + NonceSize + TagSize + plain.Length];
            BinaryPrimitives.WriteUInt16BigEndian(blob, checked((ushort)wrapped.Length));
            wrapped.CopyTo(blob, 2);
            var nonce = blob.AsSpan(2 + wrapped.Length, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plain, blob.AsSpan(2 + wrapped.Length + NonceSize + TagSize), blob.AsSpan(2 + wrapped.Length + NonceSize, TagSize));
            return EncryptedPrefix + Convert.ToBase64String(blob);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <inheritdoc />
    public string Unprotect(string protectedValue)
    {
        if (IsPlaintext(protectedValue))
        {
            return protectedValue[PlaintextPrefix.Length..];
        }
        if (!protectedValue.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
        {
            throw new CryptographicException("The value is not in a known protected form.");
        }
        if (!_keyStore.IsAvailable)
        {
            throw new InvalidOperationException("The value is encrypted, and the OS key store that holds its key is not available.");
        }

        var blob = Convert.FromBase64String(protectedValue[EncryptedPrefix.Length..]);
        int wrappedLength = blob.Length >= 2 ? BinaryPrimitives.ReadUInt16BigEndian(blob) : -1;
        if (wrappedLength < 0 || blob.Length < 2 + wrappedLength + NonceSize + TagSize)
        {
            throw new CryptographicException("The protected value is truncated.");
        }
        var key = _keyStore.UnwrapKey(blob.AsSpan(2, wrappedLength).ToArray());
        try
        {
            var offset = 2 + wrappedLength;
            var plain = new byte[blob.Length - offset - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(blob.AsSpan(offset, NonceSize), blob.AsSpan(offset + NonceSize + TagSize), blob.AsSpan(offset + NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
