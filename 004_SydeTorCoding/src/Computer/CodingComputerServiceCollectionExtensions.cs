using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.Playwright;
using SydeTor.Missions;

namespace SydeTor.Coding.Computer;

/// <summary>Registers browser and computer control (computer.observe, computer.act) when the person turned it on.</summary>
public static class CodingComputerServiceCollectionExtensions
{
    /// <summary>
    /// Adds the computer options (<paramref name="configure"/>) and, when they enable control, the desktop
    /// tools over a Chromium page: the person's Chrome over its debugging endpoint, else a browser with its
    /// own (or the person's) profile, sized as the options say. The page opens on the first observation or
    /// action; one that cannot open is that call's error, and the next call tries again. The session is
    /// recorded as video in <paramref name="capturesDirectory"/> when one is given. Each observation and action
    /// checks that control is still on.
    /// </summary>
    public static IServiceCollection AddCodingComputer(
        this IServiceCollection services,
        Action<CodingComputerOptions> configure,
        string? capturesDirectory = null)
    {
        services.AddOptions<CodingComputerOptions>().Configure(configure);
        var chosen = new CodingComputerOptions();
        configure(chosen);
        if (!chosen.Enabled) return services;

        services.TryAddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptionsMonitor<CodingComputerOptions>>();
            var opening = new SemaphoreSlim(1, 1);
            PlaywrightComputerSurface? surface = null;
            return new CodingComputerTools(async ct =>
            {
                await opening.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    return surface ??= new PlaywrightComputerSurface(
                        await OpenPageAsync(options.CurrentValue, capturesDirectory).ConfigureAwait(false), _ => options.CurrentValue.Enabled
                            ? Task.CompletedTask
                            : throw new InvalidOperationException("Computer control is turned off (Coding:Computer:Enabled)."));
                }
                finally { opening.Release(); }
            });
        });
        return services;
    }

    private static async Task<IPage> OpenPageAsync(CodingComputerOptions options, string? capturesDirectory)
    {
        var playwright = await Playwright.CreateAsync().ConfigureAwait(false);
        IBrowserContext context;
        if (!string.IsNullOrWhiteSpace(options.ChromeCdpEndpoint))
        {
            var browser = await playwright.Chromium.ConnectOverCDPAsync(options.ChromeCdpEndpoint).ConfigureAwait(false);
            context = browser.Contexts.FirstOrDefault() ?? await browser.NewContextAsync().ConfigureAwait(false);
        }
        else
        {
            var profile = options.UsePersonalChrome
                ? options.PersonalChromeUserDataDirectory ?? options.BrowserProfileDirectory
                : options.BrowserProfileDirectory;
            context = await playwright.Chromium.LaunchPersistentContextAsync(profile ?? "", new BrowserTypeLaunchPersistentContextOptions
            {
                Channel = options.UsePersonalChrome ? "chrome" : null,
                Headless = false,
                ViewportSize = new ViewportSize { Width = options.Width, Height = options.Height },
                RecordVideoDir = capturesDirectory,
            }).ConfigureAwait(false);
        }
        return context.Pages.FirstOrDefault() ?? await context.NewPageAsync().ConfigureAwait(false);
    }
}
