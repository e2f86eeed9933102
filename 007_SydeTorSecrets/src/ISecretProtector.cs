namespace SydeTor.Secrets;

/// <summary>
/// Provides at-rest protection for secret values.
/// </summary>
public interface ISecretProtector
{
    /// <summary>Protects a plaintext value. The protected form is opaque to callers.</summary>
    string Protect(string value);

    /// <summary>Recovers the plaintext from a blob produced by <see cref="Protect"/>.</summary>
    string Unprotect(string protectedValue);
}
