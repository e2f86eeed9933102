namespace SydeTor.Secrets;

/// <summary>A vault row as callers may see it: its name and description, never its value.</summary>
public sealed record SecretEntry
{
    /// <summary>The secret's unique name.</summary>
    public required string Name { get; init; }

    /// <summary>What the secret is (see <see cref="SecretKinds"/>).</summary>
    public string Kind { get; init; } = SecretKinds.Generic;

    /// <summary>The only site the secret may be sent to, when bound.</summary>
    public string? Site { get; init; }

    /// <summary>A masked hint of the account's username.</summary>
    public string? UsernameHint { get; init; }

    /// <summary>False when the vault holds the value without encryption (no OS key store).</summary>
    public bool IsEncrypted { get; init; }

    /// <summary>When the row was created.</summary>
    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>When the row was last written.</summary>
    public DateTimeOffset UpdatedUtc { get; init; }

    /// <summary>When the value was last read for use, or null when it never was.</summary>
    public DateTimeOffset? LastUsedUtc { get; init; }
}

/// <summary>A secret's value and the fields that describe it, for a write.</summary>
public sealed record SecretWriteRequest
{
    /// <summary>The secret's unique name.</summary>
    public required string Name { get; init; }

    /// <summary>The plaintext value to store.</summary>
    public required string Value { get; init; }

    /// <summary>What the secret is; <see cref="SecretKinds.Generic"/> when not given.</summary>
    public string? Kind { get; init; }

    /// <summary>The only site the secret may be sent to.</summary>
    public string? Site { get; init; }

    /// <summary>The account's username, for a login.</summary>
    public string? Username { get; init; }

    /// <summary>Free notes kept with the secret.</summary>
    public string? Notes { get; init; }
}

/// <summary>A stored login: the password with its username and site.</summary>
public sealed record SecretLogin(string Name, string Password, string? Username, string? Site);
