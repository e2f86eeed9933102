/*
 * Keeps a 32-byte key-encryption key in the macOS data-protection Keychain and uses it to wrap and
 * unwrap other keys with AES-GCM in process. The constructor loads the key, or creates and stores
 * it on first run. Failure makes the store unavailable instead of throwing. The wrapped form is
 * nonce, then ciphertext, then tag. A Keychain entry of the wrong size is never overwritten.
 * Duplicate-add races are settled by reading the other writer's key again.
 */
using System.Security.Cryptography;
using Foundation;
using Microsoft.Extensions.Logging;
using ObjCRuntime;
using Security;
using SydeTor.Secrets;

namespace MileVan.App.Platforms.macOS.Services;

/// <summary>
/// A device-local KEK in the macOS data-protection Keychain. Keys are wrapped and
/// unwrapped locally with AES-GCM under that KEK. The item is stored as a generic
/// password with a "When Unlocked, This Device Only" accessibility class, so it
/// never syncs via iCloud. Writes to the data-protection keychain require an
/// application-identifier entitlement; without it the keychain reports
/// errSecMissingEntitlement and the KEK is unavailable.
/// </summary>
public sealed class MacKeychainKeyStore : IOsKeyStore, IOsKeyStoreStatus
{
    private const string ServiceName = "com.brinonia.milevan.secret-protector";
    private const string AccountName = "envelope-kek-v1";

    /// <summary>
    /// The wrapped blob has a fixed overhead of NonceSizeBytes + TagSizeBytes = 28 bytes on top of
    /// the plaintext length.
    /// </summary>
    private const int KekSizeBytes = 32;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    private readonly ILogger<MacKeychainKeyStore> _logger;
    private readonly string _serviceName;
    private readonly bool _available;
    private byte[]? _kek;
    private readonly object _kekLock = new();
    /// <summary>
    /// Stays Unknown after a thrown exception or a wrong-size entry. FailPrimaryKek changes it only
    /// for a missing entitlement.
    /// </summary>
    private OsKeyStoreUnavailableReason _unavailableReason = OsKeyStoreUnavailableReason.Unknown;

    public MacKeychainKeyStore(ILogger<MacKeychainKeyStore> logger, string serviceName = ServiceName)
    {
        _logger = logger;
        _serviceName = serviceName;
        try
        {
            _kek = LoadOrCreateKek();
            _available = _kek is not null;
            if (_available)
            {
                _unavailableReason = OsKeyStoreUnavailableReason.None;
            }
            else
            {
                logger.LogWarning("Keychain KEK load/create failed; encrypted credential storage is unavailable.");
            }
        }
        catch (Exception ex)
        {
            // Reached when, for example, BaseQuery cannot resolve the data-protection constant.
            // _kek stays null, so every later wrap or unwrap throws from RequireKek.
            logger.LogWarning(ex, "Keychain unavailable on this host; encrypted credential storage is unavailable.");
            _available = false;
        }
    }

    public bool IsAvailable => _available;
    public OsKeyStoreUnavailableReason UnavailableReason => _unavailableReason;

    public string ProviderId => "keychain";

    public byte[] WrapKey(byte[] plaintextKey)
    {
        var kek = RequireKek();

        var iv = new byte[NonceSizeBytes];
        // Each wrap uses a new random 96-bit nonce, because reusing a nonce under the same key
        // breaks AES-GCM.
        RandomNumberGenerator.Fill(iv);

        // GCM does not pad, so the ciphertext is exactly as long as the plaintext. A 32-byte key
        // wraps to 12 + 32 + 16 = 60 bytes.
        var ciphertext = new byte[plaintextKey.Length];
        var tag = new byte[TagSizeBytes];

        using var aesGcm = new AesGcm(kek, TagSizeBytes);
        aesGcm.Encrypt(iv, plaintextKey, ciphertext, tag);

        var combined = new byte[iv.Length + ciphertext.Length + tag.Length];

        var offset = 0;
        iv.CopyTo(combined.AsSpan(offset, iv.Length));
        offset += iv.Length;
        ciphertext.CopyTo(combined.AsSpan(offset, ciphertext.Length));
        offset += ciphertext.Length;
        tag.CopyTo(combined.AsSpan(offset, tag.Length));
        return combined;
    }

    public byte[] UnwrapKey(byte[] wrappedKey)
    {
        // A blob shorter than 28 bytes cannot hold both a nonce and a tag. A 28-byte blob unwraps
        // to an empty key.
        if (wrappedKey.Length < NonceSizeBytes + TagSizeBytes)
        {
            throw new CryptographicException("Wrapped key blob is truncated.");
        }

        var kek = RequireKek();
        // For a 60-byte blob: 60 − 12 − 16 = 32 bytes of ciphertext, which starts at offset 12,
        // with the tag at offset 44.
        var ctLength = wrappedKey.Length - NonceSizeBytes - TagSizeBytes;
        var plaintext = new byte[ctLength];

        using var aesGcm = new AesGcm(kek, TagSizeBytes);
        // Decrypt checks the tag and throws a CryptographicException if the blob or the key does
        // not match, so a tampered blob never returns plaintext.
        aesGcm.Decrypt(
            wrappedKey.AsSpan(0, NonceSizeBytes),
            wrappedKey.AsSpan(NonceSizeBytes, ctLength),
            wrappedKey.AsSpan(NonceSizeBytes + ctLength, TagSizeBytes),
            plaintext);
        return plaintext;
    }

    private byte[] RequireKek()
    {
        lock (_kekLock)
        {
            return _kek ?? throw new InvalidOperationException("Keychain KEK is unavailable.");
        }
    }

    /// <summary>
    /// Load the device-local KEK from the data-protection keychain. On first run a
    /// fresh random KEK is generated and stored.
    /// </summary>
    private byte[]? LoadOrCreateKek()
    {
        // The lock serializes the query–create–store sequence with RequireKek readers.
        lock (_kekLock)
        {
            var existing = QueryKek(out var status);
            if (status == SecStatusCode.Success)
            {
                // A successful read of any length other than 32 bytes is treated as corruption.
                // The method returns null instead of making a new key, because overwriting the
                // entry would lose every key wrapped under it.
                if (existing is { Length: KekSizeBytes })
                {
                    return existing;
                }

                _logger.LogError(
                    "Keychain KEK query returned {ActualBytes} bytes; expected {ExpectedBytes}. Refusing to replace the authoritative key.",
                    existing?.Length ?? 0,
                    KekSizeBytes);
                return null;
            }

            // Only ItemNotFound leads to creating a key. Any other error, such as a locked
            // keychain, fails without writing.
            if (status != SecStatusCode.ItemNotFound)
            {
                return FailPrimaryKek("query", status);
            }

            var kek = new byte[KekSizeBytes];
            RandomNumberGenerator.Fill(kek);

            var addStatus = StoreKek(kek);
            if (addStatus == SecStatusCode.Success)
            {
                _logger.LogInformation("Created device-local Keychain KEK for envelope secret protection.");
                return kek;
            }

            // Another process added the item after this query. Reading that stored key again keeps
            // both processes on the same key instead of using this new one.
            if (addStatus == SecStatusCode.DuplicateItem)
            {
                var raced = QueryKek(out var raceStatus);
                if (raceStatus == SecStatusCode.Success && raced is { Length: KekSizeBytes })
                {
                    return raced;
                }

                return FailPrimaryKek("re-query after duplicate add", raceStatus);
            }

            return FailPrimaryKek("add", addStatus);
        }
    }

    /// <summary>
    /// Always returns null, so callers can write "return FailPrimaryKek(...)". Only the
    /// missing-entitlement status sets a specific unavailable reason.
    /// </summary>
    private byte[]? FailPrimaryKek(string operation, SecStatusCode status)
    {
        if (status == SecStatusCode.MissingEntitlement)
        {
            _unavailableReason = OsKeyStoreUnavailableReason.MissingAppEntitlement;
        }

        var remediation = status == SecStatusCode.MissingEntitlement
            ? "The signed app is missing an authorized application identifier/keychain access group; inspect codesign entitlements and the provisioning profile."
            : "The login keychain may be locked or unavailable; retry after signing in and unlocking the keychain.";

        _logger.LogWarning(
            "Keychain KEK {Operation} failed with {Status} ({StatusCode}): {StatusDescription}. {Remediation}",
            operation, status, (long)status, status.GetStatusDescription(), remediation);
        return null;
    }

    /// <summary>
    /// Every query and add goes through this record, so service, account and the data-protection
    /// flag always match between reads and writes.
    /// </summary>
    private SecRecord BaseQuery()
    {
        var record = new SecRecord(SecKind.GenericPassword)
        {
            Service = _serviceName,
            Account = AccountName
        };
        var securityFramework = Dlfcn.dlopen("/System/Library/Frameworks/Security.framework/Security", 0);
        try
        {
            var constant = Dlfcn.GetStringConstant(securityFramework, "kSecUseDataProtectionKeychain")
                ?? throw new InvalidOperationException("The data-protection Keychain is unavailable.");
            // The kSecUseDataProtectionKeychain flag is looked up by name at runtime and set to
            // true on the record's dictionary, which sends all operations to the data-protection
            // keychain instead of the legacy file keychain.
            record.ToDictionary()[constant] = NSNumber.FromBoolean(true);
        }
        finally
        {
            Dlfcn.dlclose(securityFramework);
        }

        return record;
    }

    /// <summary>
    /// Query the KEK value. Returns null with a non-success status (e.g. ItemNotFound).
    /// </summary>
    private byte[]? QueryKek(out SecStatusCode status)
    {
        using var query = BaseQuery();
        using var record = SecKeyChain.QueryAsRecord(query, out status);
        // Returns the stored bytes only on Success. Any other status returns null and leaves that
        // status in the out parameter for the caller.
        return status == SecStatusCode.Success ? record?.ValueData?.ToArray() : null;
    }

    /// <summary>
    /// Add the 32-byte random KEK as a generic password in the data-protection
    /// keychain with the "When Unlocked, This Device Only" accessibility class (no iCloud sync).
    /// </summary>
    private SecStatusCode StoreKek(byte[] kek)
    {
        using var record = BaseQuery();
        record.ValueData = NSData.FromArray(kek);
        // WhenUnlockedThisDeviceOnly keeps the item readable only while the device is unlocked and
        // excludes it from backups and sync to other devices.
        record.Accessible = SecAccessible.WhenUnlockedThisDeviceOnly;
        return SecKeyChain.Add(record);
    }
}
