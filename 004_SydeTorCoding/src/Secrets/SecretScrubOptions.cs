namespace SydeTor.Coding.Secrets;

/// <summary>How <see cref="SecretMessageScrubber"/> files the credentials it finds.</summary>
public sealed record SecretScrubOptions
{
    /// <summary>The intake of a user's chat message: every credential filed, host bindings none until given.</summary>
    public static SecretScrubOptions MileVanIntake { get; } = new();

    /// <summary>Host names for credentials a user names by service.</summary>
    public IReadOnlyList<CredentialIntakeBinding> Bindings { get; init; } = [];

    /// <summary>
    /// Whether a found value replaces a stored one of the same name. When false it is filed under
    /// a free name instead (<c>name-2</c>, <c>name-3</c>, ...), unless that value is already stored.
    /// </summary>
    public bool OverwriteExisting { get; init; } = true;
}
