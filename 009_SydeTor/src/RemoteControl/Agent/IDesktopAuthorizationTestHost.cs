namespace SydeTor.RemoteControl.Agent;

/// <summary>
/// The platform's side of the authorization test: one real system authorization prompt, answered with
/// an account and its password.
/// </summary>
public interface IDesktopAuthorizationTestHost
{
    /// <summary>
    /// Asks the system for an authorization with <paramref name="account"/> and <paramref name="password"/>;
    /// true when the system granted it.
    /// </summary>
    Task<bool> AuthorizeAsync(string account, string password, CancellationToken ct = default);
}
