using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SydeTor.Secrets;

/// <summary>
/// OS key store backed by Windows DPAPI. Wrapped keys are bound to a per-application entropy value
/// (<c>{applicationScope}.SecretProtector.v1</c>) so the protected blobs cannot be lifted out of the
/// application's user profile and decrypted by another app.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDpapiKeyStore : IOsKeyStore
{
    private readonly byte[] _entropy;
    private readonly byte[][] _legacyEntropies;
    private readonly bool _available;

    /// <summary>Initializes a new instance of the <see cref="WindowsDpapiKeyStore"/> class.</summary>
    public WindowsDpapiKeyStore(ILogger<WindowsDpapiKeyStore> logger, string applicationScope)
        : this(logger, applicationScope, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsDpapiKeyStore"/> class with explicit
    /// current and legacy DPAPI entropy scopes.
    /// </summary>
    public WindowsDpapiKeyStore(ILogger logger, string applicationScope, IEnumerable<string>? legacyReadScopes)
    {
        if (string.IsNullOrWhiteSpace(applicationScope))
        {
            throw new ArgumentException("An application scope is required.", nameof(applicationScope));
        }

        _entropy = EntropyFor(applicationScope);
        // Legacy scopes that are blank, or whose entropy equals the current one, are dropped, so a
        // fallback never repeats the first attempt. Duplicates among legacy scopes are kept and
        // simply tried twice.
        _legacyEntropies = (legacyReadScopes ?? [])
            .Where(static scope => !string.IsNullOrWhiteSpace(scope))
            .Select(EntropyFor)
            .Where(entropy => !_entropy.AsSpan().SequenceEqual(entropy))
            .ToArray();
        // Runs once at construction, so IsAvailable is fixed for the lifetime of the instance even
        // if DPAPI later starts or stops working.
        _available = ProbeAvailability(logger);
    }

    /// <summary>Computes the DPAPI entropy bytes for an application scope.</summary>
    public static byte[] EntropyFor(string applicationScope) =>
        Encoding.UTF8.GetBytes(applicationScope.Trim() + ".SecretProtector.v1");

    /// <inheritdoc />
    public bool IsAvailable => _available;

    /// <inheritdoc />
    public string ProviderId => "dpapi";

    /// <inheritdoc />
    public byte[] WrapKey(byte[] plaintextKey) => ProtectedData.Protect(plaintextKey, _entropy, DataProtectionScope.CurrentUser);

    /// <inheritdoc />
    public byte[] UnwrapKey(byte[] wrappedKey)
    {
        try
        {
            // New blobs are always written with the current entropy, so this succeeds for anything
            // wrapped since the scope was last changed.
            return ProtectedData.Unprotect(wrappedKey, _entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException) when (_legacyEntropies.Length > 0)
        {
            // Legacy entropies are tried in the order given and the first that decrypts wins. Each
            // failure except the last is swallowed; the last one escapes the inner loop.
            for (var index = 0; index < _legacyEntropies.Length; index++)
            {
                try
                {
                    return ProtectedData.Unprotect(wrappedKey, _legacyEntropies[index], DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException) when (index < _legacyEntropies.Length - 1)
                {
                    // Try the next known historical scope.
                }
            }

            // Rethrows the exception from the current-entropy attempt, not from the final legacy
            // attempt, since a bare throw here refers to the outer catch.
            throw;
        }
    }

    private bool ProbeAvailability(ILogger logger)
    {
        try
        {
            // A random 16-byte probe, rather than a fixed value, checks that Unprotect really
            // restores the input.
            var probe = new byte[16];
            RandomNumberGenerator.Fill(probe);
            var protectedBlob = ProtectedData.Protect(probe, _entropy, DataProtectionScope.CurrentUser);
            var restored = ProtectedData.Unprotect(protectedBlob, _entropy, DataProtectionScope.CurrentUser);
            var matches = CryptographicOperations.FixedTimeEquals(probe, restored);
            if (!matches)
            {
                logger.LogWarning("DPAPI round-trip probe mismatch; secret protection will fall back to the legacy path.");
            }
            return matches;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "DPAPI unavailable on this host; secret protection will fall back to the legacy path.");
            return false;
        }
    }
}
