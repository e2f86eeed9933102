namespace SydeTor.Secrets;

/// <summary>
/// A protector that refuses to store a value without encryption: where the inner protector would
/// fall back to a plaintext marker (no OS key store), the write fails instead. Reads pass through,
/// so values stored earlier stay readable.
/// </summary>
public sealed class EncryptionRequiredSecretProtector : ISecretProtector
{
    private readonly ISecretProtector _inner;

    /// <summary>Initializes a new instance of the <see cref="EncryptionRequiredSecretProtector"/> class.</summary>
    public EncryptionRequiredSecretProtector(ISecretProtector inner) => _inner = inner;

    /// <inheritdoc />
    public string Protect(string value)
    {
        var protectedValue = _inner.Protect(value);
        return EnvelopeSecretProtector.IsPlaintext(protectedValue)
            ? throw new InvalidOperationException("Encrypted credential storage is unavailable. New credentials cannot be stored until the OS keystore is available.")
            : protectedValue;
    }

    /// <inheritdoc />
    public string Unprotect(string protectedValue) => _inner.Unprotect(protectedValue);
}
