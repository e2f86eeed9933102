namespace SydeTor.Secrets;

/// <summary>
/// The key store of a host that has none: never available, so the envelope protector stores
/// values with a plaintext marker (or refuses them, where encryption is required).
/// </summary>
public sealed class NoOpKeyStore : IOsKeyStore, IOsKeyStoreStatus
{
    /// <inheritdoc />
    public bool IsAvailable => false;

    /// <inheritdoc />
    public string ProviderId => "none";

    /// <inheritdoc />
    public OsKeyStoreUnavailableReason UnavailableReason => OsKeyStoreUnavailableReason.Unavailable;

    /// <inheritdoc />
    public byte[] WrapKey(byte[] plaintextKey) => throw new InvalidOperationException("No OS key store is available.");

    /// <inheritdoc />
    public byte[] UnwrapKey(byte[] wrappedKey) => throw new InvalidOperationException("No OS key store is available.");
}
