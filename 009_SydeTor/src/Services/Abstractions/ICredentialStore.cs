namespace SydeTor.Services.Abstractions;

/// <summary>The person's stored credentials, by name. Values never leave it except through <see cref="GetAsync"/>.</summary>
public interface ICredentialStore
{
    Task SetAsync(string name, string secret, CancellationToken ct = default);

    /// <summary>The stored value, or null when no credential has that name.</summary>
    Task<string?> GetAsync(string name, CancellationToken ct = default);

    Task<bool> HasAsync(string name, CancellationToken ct = default);
    Task DeleteAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListNamesAsync(CancellationToken ct = default);

    /// <summary>The hosts (or sites) the credential may be sent to; empty when it is bound to none.</summary>
    Task<IReadOnlyList<string>> GetBoundHostsAsync(string name, CancellationToken ct = default);

    /// <summary>Binds the credential to <paramref name="host"/>; false when it could not be bound.</summary>
    Task<bool> TryBindHostOnFirstUseAsync(string name, string host, CancellationToken ct = default);
}
