/*
 * Checks that a failing npm install for a known subscription CLI is reported as InstallFailed, and
 * that an unknown CLI name throws.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MileVan.Hosting;
using SydeTor.LlmRouting.Services;

namespace MileVan.Tests.Hosting;

public sealed class SubscriptionCliInstallerTests
{
    [Fact]
    public async Task A_failed_npm_install_is_reported_and_an_unknown_cli_refused()
    {
        var installer = new SubscriptionCliInstaller(new SubscriptionCliSetupService(
            NullLogger<SubscriptionCliSetupService>.Instance,
            Options.Create(new SubscriptionCliProviderOptions { NpmExecutable = "false" })));

        var outcome = await installer.EnsureInstalledAsync("codex");

        Assert.False(outcome.Succeeded);
        Assert.False(outcome.AlreadyInstalled);
        Assert.Equal(SubscriptionCliStage.InstallFailed, outcome.Status.Stage);
        await Assert.ThrowsAsync<ArgumentException>(() => installer.EnsureInstalledAsync("no-such-cli"));
    }
}
