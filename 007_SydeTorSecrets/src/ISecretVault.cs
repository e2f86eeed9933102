namespace SydeTor.Secrets;

/// <summary>Stores named secrets, encrypted at rest, and hands their values out by name.</summary>
public interface ISecretVault
{
    /// <summary>Writes (creates or replaces) a secret and returns its row.</summary>
    Task<SecretEntry> SetAsync(SecretWriteRequest request, CancellationToken ct = default);

    /// <summary>Writes the secret only when no secret of that name exists yet.</summary>
    Task<bool> TryCreateAsync(SecretWriteRequest request, CancellationToken ct = default);

    /// <summary>The secret's value, or null when there is none.</summary>
    Task<string?> GetValueAsync(string name, CancellationToken ct = default);

    /// <summary>The secret's row, or null when there is none.</summary>
    Task<SecretEntry?> GetEntryAsync(string name, CancellationToken ct = default);

    /// <summary>The secret as a login (password, username and site), or null when there is none.</summary>
    Task<SecretLogin?> GetLoginAsync(string name, CancellationToken ct = default);

    /// <summary>True when a secret of that name exists.</summary>
    Task<bool> HasAsync(string name, CancellationToken ct = default);

    /// <summary>Every row, by name.</summary>
    Task<IReadOnlyList<SecretEntry>> ListAsync(CancellationToken ct = default);

    /// <summary>Deletes the secret; false when there was none.</summary>
    Task<bool> DeleteAsync(string name, CancellationToken ct = default);

    /// <summary>Binds the secret to a site; an existing binding is kept unless <paramref name="overwriteExisting"/>.</summary>
    Task<bool> TrySetSiteAsync(string name, string site, bool overwriteExisting, CancellationToken ct = default);
}
