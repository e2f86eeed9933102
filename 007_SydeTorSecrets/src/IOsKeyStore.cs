namespace SydeTor.Secrets;

/// <summary>
/// Wraps and unwraps data-encryption keys using a non-exportable OS-bound key, so the vault never
/// stores its key in plaintext on disk.
/// </summary>
public interface IOsKeyStore
{
    /// <summary>True when the OS key store is genuinely usable on this host.</summary>
    bool IsAvailable { get; }

    /// <summary>Identifies the underlying OS facility (e.g. "dpapi").</summary>
    string ProviderId { get; }

    /// <summary>Encrypts a key with the OS-bound key and returns the wrapped (opaque) bytes.</summary>
    byte[] WrapKey(byte[] plaintextKey);

    /// <summary>Decrypts previously wrapped bytes back to the raw key.</summary>
    byte[] UnwrapKey(byte[] wrappedKey);
}

/// <summary>Optional key-store availability detail used by platform stores with multiple failure modes.</summary>
public interface IOsKeyStoreStatus
{
    /// <summary>The typed reason when <see cref="IOsKeyStore.IsAvailable"/> is false.</summary>
    OsKeyStoreUnavailableReason UnavailableReason { get; }
}

/// <summary>Typed key-store availability failures safe to expose through health diagnostics.</summary>
public enum OsKeyStoreUnavailableReason
{
    /// <summary>
    /// None is the zero value and goes with IsAvailable being true; the other values explain why it
    /// is false.
    /// </summary>
    None = 0,
    Unavailable = 1,
    /// <summary>
    /// A distinct reason from Unavailable, so health diagnostics can tell a missing app entitlement
    /// apart from a store that cannot be used at all.
    /// </summary>
    MissingAppEntitlement = 2,
    /// <summary>Not known yet: the store has not finished checking whether it can be used.</summary>
    Unknown = 3,
}
