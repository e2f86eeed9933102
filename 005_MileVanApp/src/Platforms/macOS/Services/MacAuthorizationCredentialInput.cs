using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MileVan.Hosting;
using MileVan.Hosting.Secrets;
using SydeTor.Secrets;

namespace MileVan.App.Platforms.macOS.Services;

/// <summary>
/// <c>--configure-macos-authorization-from-stdin</c>: saves the account (first line of standard input)
/// and its password (second line) that the authorization test answers the system prompt with.
/// </summary>
public static class MacAuthorizationCredentialInput
{
    /// <summary>Saves both lines in the profile's vault; 0 when saved, 2 when a line is missing or blank.</summary>
    public static async Task<int> RunAsync(MileVanDataPaths paths, string keychainServiceName)
    {
        var account = Console.In.ReadLine()?.Trim();
        var password = Console.In.ReadLine();
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password))
        {
            Console.Error.WriteLine("Give the account on the first line and its password on the second.");
            return 2;
        }
        using var loggers = LoggerFactory.Create(_ => { });
        await using var secrets = OpenSecrets(paths, new MacKeychainKeyStore(loggers.CreateLogger<MacKeychainKeyStore>(), keychainServiceName));
        await secrets.Vault.SetAsync(new SecretWriteRequest { Name = MacAuthorizationSecretSlots.AccountSlot, Value = account });
        await secrets.Vault.SetAsync(new SecretWriteRequest { Name = MacAuthorizationSecretSlots.PasswordSlot, Value = password });
        Console.WriteLine("Saved the authorization account and password.");
        return 0;
    }

    /// <summary>The profile's secret services over <paramref name="keyStore"/>, as the app composes them.</summary>
    internal static Secrets OpenSecrets(MileVanDataPaths paths, IOsKeyStore keyStore)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(keyStore);
        services.AddMileVanSecrets(paths);
        return new(services.BuildServiceProvider());
    }

    /// <summary>The secret services of one run, and their vault.</summary>
    internal sealed class Secrets(ServiceProvider services) : IAsyncDisposable
    {
        public ISecretVault Vault { get; } = services.GetRequiredService<ISecretVault>();

        public ValueTask DisposeAsync() => services.DisposeAsync();
    }
}
