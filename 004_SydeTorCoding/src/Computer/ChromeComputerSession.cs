using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Playwright;

namespace SydeTor.Coding.Computer;

/// <summary>
/// A connection to the person's running Chrome over its DevTools endpoint: the configured connection, else the one
/// the personal profile publishes once remote debugging is on (Chrome asks the person to allow it). Disposing
/// disconnects and leaves Chrome running.
/// </summary>
public sealed class ChromeComputerSession(IOptions<CodingComputerOptions> options, ILogger<ChromeComputerSession>? logger = null)
    : IAsyncDisposable
{
    private IPlaywright? _playwright;
    private IBrowser? _browser;

    /// <summary>The addresses of the open tabs, connecting first when not yet connected.</summary>
    public async Task<IReadOnlyList<string>> ListAsync()
    {
        var browser = await ConnectAsync().ConfigureAwait(false);
        return browser.Contexts.SelectMany(context => context.Pages).Select(page => page.Url).ToArray();
    }

    internal async Task<IBrowser> ConnectAsync()
    {
        if (_browser is not null) return _browser;
        var settings = options.Value;
        var endpoint = !string.IsNullOrWhiteSpace(settings.ChromeCdpEndpoint)
            ? settings.ChromeCdpEndpoint
            : PersonalChromeConnection.ReadEndpoint(settings.PersonalChromeUserDataDirectory)
              ?? throw new InvalidOperationException(
                  "Chrome is not accepting connections. Open Chrome connection setup, enable remote debugging, then connect again.");
        _playwright ??= await Playwright.CreateAsync().ConfigureAwait(false);
        logger?.LogInformation("Connecting to Chrome over its DevTools endpoint.");
        _browser = await _playwright.Chromium.ConnectOverCDPAsync(endpoint).ConfigureAwait(false);
        return _browser;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_browser is not null) await _browser.CloseAsync().ConfigureAwait(false);
        _playwright?.Dispose();
    }
}
