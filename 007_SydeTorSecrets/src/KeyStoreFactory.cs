using Microsoft.Extensions.Logging;

namespace SydeTor.Secrets;

/// <summary>Opens the key store this host has: Windows DPAPI, else a key file in the profile folder.</summary>
public static class KeyStoreFactory
{
    /// <summary>
    /// The key store for <paramref name="applicationScope"/>. On Windows, DPAPI bound to the scope;
    /// elsewhere a <see cref="FileKeyStore"/> in the application's profile folder: the folder
    /// named by <c>{SCOPE}_HOME</c>, else <c>~/.{scope}</c>.
    /// </summary>
    public static IOsKeyStore Create(ILoggerFactory loggerFactory, string applicationScope)
    {
        if (string.IsNullOrWhiteSpace(applicationScope))
        {
            throw new ArgumentException("An application scope is required.", nameof(applicationScope));
        }

        if (OperatingSystem.IsWindows())
        {
            return new WindowsDpapiKeyStore(loggerFactory.CreateLogger<WindowsDpapiKeyStore>(), applicationScope);
        }

        var scope = applicationScope.Trim();
        var profile = Environment.GetEnvironmentVariable(scope.ToUpperInvariant() + "_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "." + scope.ToLowerInvariant());
        return new FileKeyStore(profile, loggerFactory.CreateLogger<FileKeyStore>());
    }
}
