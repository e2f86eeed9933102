namespace SydeTor.Secrets;

/// <summary>Well-known secret kind identifiers.</summary>
public static class SecretKinds
{
    /// <summary>Default kind for an unspecified secret.</summary>
    public const string Generic = "generic";

    /// <summary>An API key or client secret.</summary>
    public const string ApiKey = "api-key";

    /// <summary>A user password or passphrase.</summary>
    public const string Password = "password";

    /// <summary>A bearer or session token.</summary>
    public const string Token = "token";
}
