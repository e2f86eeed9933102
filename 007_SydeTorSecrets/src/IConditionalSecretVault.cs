namespace SydeTor.Secrets;

/// <summary>Optional secret-vault extension for compare-and-set writes and conditional deletes.</summary>
public interface IConditionalSecretVault
{
    /// <summary>Writes the secret only when its durable row still matches <paramref name="expected"/>.</summary>
    Task<bool> TrySetAsync(SecretWriteRequest request, SecretEntry expected, CancellationToken ct = default);

    /// <summary>Deletes the secret only when its durable row still matches <paramref name="expected"/>.</summary>
    Task<bool> TryDeleteAsync(SecretEntry expected, CancellationToken ct = default);
}
