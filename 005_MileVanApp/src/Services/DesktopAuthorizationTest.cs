/*
 * Checks whether the host's system authorization accepts the Mac account and password saved in the
 * vault. Both values are read through the secret slots, the vault handle is closed, and only then
 * is the host asked to authorize. The outcome is a success flag with a message for the user.
 */
using MileVan.App.Platforms.macOS.Services;
using MileVan.Hosting;
using MileVan.Hosting.Secrets;
using SydeTor.RemoteControl.Agent;
using SydeTor.Secrets;

namespace MileVan.App.Services;

/// <summary>
/// Reads the saved authorization account and password from the vault (the slots of
/// <see cref="MacAuthorizationSecretSlots"/>) and tries them in the host's system prompt.
/// </summary>
public sealed class DesktopAuthorizationTest(
    IDesktopAuthorizationTestHost host, IOsKeyStore keyStore, MileVanDataPaths paths) : IDesktopAuthorizationTest
{
    /// <inheritdoc/>
    public async Task<DesktopAuthorizationTestResult> RunAsync(CancellationToken ct = default)
    {
        string? account, password;
        // The await using block closes the vault before AuthorizeAsync runs, so the host's prompt
        // never waits with the secrets open.
        await using (var secrets = MacAuthorizationCredentialInput.OpenSecrets(paths, keyStore))
        {
            var slots = new MacAuthorizationSecretSlots(secrets.Vault);
            account = await slots.ResolveAsync(MacAuthorizationSecretSlots.AccountSlot, ct).ConfigureAwait(false);
            password = await slots.ResolveAsync(MacAuthorizationSecretSlots.PasswordSlot, ct).ConfigureAwait(false);
        }
        // An empty string counts as missing, the same as null, so a blank saved value never
        // reaches the host's prompt.
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password))
            return new(false, "Save the Mac account and its password first.");
        return await host.AuthorizeAsync(account, password, ct).ConfigureAwait(false)
            ? new(true, "The system accepted the saved password.")
            : new(false, "The system refused the saved password.");
    }
}
