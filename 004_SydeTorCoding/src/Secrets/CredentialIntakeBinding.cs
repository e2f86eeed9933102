namespace SydeTor.Coding.Secrets;

/// <summary>
/// Files a credential the user names in chat under a host's own vault name: a message such as
/// "my Brave Search key is ..." stores the value as <see cref="SecretName"/>.
/// </summary>
/// <param name="SecretName">The vault name the value is stored under.</param>
/// <param name="Aliases">The names a user calls the service by, matched without regard to case.</param>
public sealed record CredentialIntakeBinding(string SecretName, IReadOnlyList<string> Aliases);
