/*
 * Checks that an account and password typed on standard input are stored under a test service name
 * and then read back by the desktop authorization test, which passes them to its host. Standard
 * input is swapped for a reader and restored in the finally block, so later code sees the real
 * console again.
 */
using Microsoft.Extensions.Logging.Abstractions;
using MileVan.App.Platforms.macOS.Services;
using MileVan.App.Services;
using MileVan.Tests.Hosting;
using SydeTor.RemoteControl.Agent;

namespace MileVan.Tests.App;

public class AuthorizationTestTests
{
    [Fact]
    public async Task The_account_and_password_given_on_standard_input_answer_the_authorization_test()
    {
        using var profile = new TempProfile();
        var input = Console.In;
        try
        {
            // The account line, then the password line; RunAsync returning 0 means it took them.
            Console.SetIn(new StringReader("me\nsecret\n"));
            Assert.Equal(0, await MacAuthorizationCredentialInput.RunAsync(profile.Paths, "milevan.tests.authorization"));
        }
        finally { Console.SetIn(input); }

        var host = new RecordingHost();
        // Same service name as the one given to RunAsync, so this key store reads what was just
        // written.
        var keyStore = new MacKeychainKeyStore(NullLogger<MacKeychainKeyStore>.Instance, "milevan.tests.authorization");
        var result = await new DesktopAuthorizationTest(host, keyStore, profile.Paths).RunAsync();

        Assert.True(result.Succeeded);
        Assert.Equal(("me", "secret"), host.Answered);
    }

    private sealed class RecordingHost : IDesktopAuthorizationTestHost
    {
        /// <summary>
        /// Stays null until AuthorizeAsync runs; returning true there lets the authorization test
        /// succeed.
        /// </summary>
        public (string, string)? Answered { get; private set; }

        public Task<bool> AuthorizeAsync(string account, string password, CancellationToken ct = default)
        {
            Answered = (account, password);
            return Task.FromResult(true);
        }
    }
}
