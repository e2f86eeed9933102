// Stand-in for the Security framework's authorization services (Authorization, AuthorizationEnvironment,
// AuthorizationParameters, AuthorizationFlags): the system prompt that grants a right to an account and
// its password. There are no macOS accounts here: an authorization is granted when the environment
// names the user this process runs as and carries a password, and refused (null) otherwise, as a wrong
// password is.
namespace Security;

/// <summary>A granted authorization.</summary>
public sealed class Authorization : IDisposable
{
    private Authorization(string user) => User = user;

    /// <summary>The account that the authorization was granted to.</summary>
    public string User { get; }

    /// <summary>Asks for an authorization for the account of <paramref name="environment"/>; null when refused.</summary>
    public static Authorization? Create(AuthorizationParameters? parameters, AuthorizationEnvironment? environment, AuthorizationFlags flags)
        => environment is { Username: { } user, Password.Length: > 0 } && user == Environment.UserName
            ? new Authorization(user)
            : null;

    /// <inheritdoc />
    public void Dispose() { }
}

/// <summary>The credentials that answer the prompt.</summary>
public sealed class AuthorizationEnvironment
{
    /// <summary>The account's short name.</summary>
    public string? Username { get; set; }

    /// <summary>The account's password.</summary>
    public string? Password { get; set; }
}

/// <summary>What the prompt shows.</summary>
public sealed class AuthorizationParameters
{
    /// <summary>The prompt's text.</summary>
    public string? Prompt { get; set; }
}

/// <summary>How an authorization is asked for.</summary>
[Flags]
public enum AuthorizationFlags
{
    /// <summary>No option.</summary>
    Defaults = 0,

    /// <summary>The system may ask the person.</summary>
    InteractionAllowed = 1 << 0,

    /// <summary>Rights not held yet may be granted.</summary>
    ExtendRights = 1 << 1,

    /// <summary>Some rights may be granted without the others.</summary>
    PartialRights = 1 << 2,

    /// <summary>Rights are given up.</summary>
    DestroyRights = 1 << 3,

    /// <summary>The rights are asked for now, to be used later.</summary>
    PreAuthorize = 1 << 4,
}
