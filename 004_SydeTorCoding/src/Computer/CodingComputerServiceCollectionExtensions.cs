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
    /// tools over a Chromium page: the person's Chrome over its debugging endpoint (the configured one, else the
    /// one its profile publishes), else a browser with its own profile, sized as the options say. The page opens
    /// on the first observation or action; one that cannot open is that call's error, and the next call tries
    /// again, as it does once the page closed with its browser (which is let go). The session is recorded as video
    /// in <paramref name="capturesDirectory"/> when one is given. Each observation and action checks that control
    /// is still on.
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
            (IPage Page, Func<ValueTask> Release) opened = default;
            return new CodingComputerTools(async ct =>
            {
                await opening.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    if (opened.Page is { IsClosed: true }) { var closed = opened; (surface, opened) = (null, default); await closed.Release().ConfigureAwait(false); }
                    return surface ??= new PlaywrightComputerSurface(
                        (opened = await OpenPageAsync(options.CurrentValue, capturesDirectory).ConfigureAwait(false)).Page, _ => options.CurrentValue.Enabled
                            ? Task.CompletedTask
                            : throw new InvalidOperationException("Computer control is turned off (Coding:Computer:Enabled)."));
                }
                finally { opening.Release(); }
            });
        });
        return services;
    }

    private static async Task<(IPage, Func<ValueTask>)> OpenPageAsync(CodingComputerOptions options, string? capturesDirectory)
    {
        IBrowserContext context;
        Func<ValueTask> release;
        if (options.UsePersonalChrome || !string.IsNullOrWhiteSpace(options.ChromeCdpEndpoint))
        {
            // Connected as Settings' "Connect to Chrome" connects, leaving the person's Chrome running on its profile.
            var chrome = new ChromeComputerSession(Options.Create(options));
            try
            {
                var browser = await chrome.ConnectAsync().ConfigureAwait(false);
                context = browser.Contexts.FirstOrDefault() ?? await browser.NewContextAsync().ConfigureAwait(false);
            }
            catch { await chrome.DisposeAsync().ConfigureAwait(false); throw; }
            release = chrome.DisposeAsync;
        }
        else
        {
            var playwright = await Playwright.CreateAsync().ConfigureAwait(false);
            try
            {
                context = await playwright.Chromium.LaunchPersistentContextAsync(options.BrowserProfileDirectory ?? "", new BrowserTypeLaunchPersistentContextOptions
                {
                    Headless = false,
                    ViewportSize = new ViewportSize { Width = options.Width, Height = options.Height },
                    RecordVideoDir = capturesDirectory,
                }).ConfigureAwait(false);
            }
            catch { playwright.Dispose(); throw; }
            release = () => { playwright.Dispose(); return ValueTask.CompletedTask; };
        }
        return (context.Pages.FirstOrDefault() ?? await context.NewPageAsync().ConfigureAwait(false), release);
    }
}
