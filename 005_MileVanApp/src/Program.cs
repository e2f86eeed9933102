/*
 * Main reads the command-line arguments and, for each recognised form, either runs a one-shot
 * command and returns an exit code or goes on to start the AppKit application. The order matters.
 * The runtime check, supervisor import and watchdog run before any AppKit call. Any other argument
 * starting with --supervisor- is refused. A pending supervisor restart must be authorized. Stdin
 * authorization setup still runs before NSApplication.Init, while the native authorization probe,
 * the Playwright check and the normal launch come after it. Exit code 0 means success, 2 means
 * refused or held, and 1 means the Playwright driver failed.
 */
using AppKit;
using Foundation;
using Microsoft.Playwright;
using MileVan.App.Platforms.macOS;
using MileVan.App.Platforms.macOS.Services;
using MileVan.Hosting;
using MileVan.Hosting.Supervision;
using MileVan.Hosting.Secrets;

namespace MileVan.App;

static class Program
{
    /// <summary>
    /// Kept in a static field so the delegate stays referenced for as long as the run loop is
    /// running.
    /// </summary>
    static AppDelegate? _delegate;

    static int Main(string[] args)
    {
        // These list patterns match only the exact argument count, so this check fires only when
        // the flag is the sole argument. It returns before any AppKit call.
        if (args is ["--verify-runtime-startup"])
        {
            Console.WriteLine("PASS: native runtime started.");
            return 0;
        }
        // This needs exactly three arguments: the flag, a source data directory and a bound token.
        if (args is ["--supervisor-import", var source, var boundToken])
        {
            try
            {
                // A relative source path, or a directory without goals/objectives.json, exits with
                // 2 without importing anything.
                if (!Path.IsPathFullyQualified(source)
                    || !File.Exists(Path.Combine(source, "goals", "objectives.json")))
                    return 2;
                SupervisionHandoffImporter.ImportAsync(
                    MileVanDataPaths.OpenExisting(source), boundToken).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception exception)
            {
                // Only the exception's type name is written out, not its message.
                Console.Error.WriteLine("Supervisor import held: " + exception.GetType().Name);
                return 2;
            }
        }
        // Delegation/control flags are an internal contract with the running
        // supervisor. They must not degrade into launching an even-more-ambiguous
        // full workspace after authentication or path checks reject them.
        // The watchdog that WatchdogRegistration installs starts the app with these arguments.
        if (args is ["--supervisor-watchdog", var profile])
            return SupervisorWatchdog.RunSafeAsync(profile).GetAwaiter().GetResult();
        // A malformed supervisor call ends here. For example, --supervisor-import with only two
        // values misses the pattern above and exits with 2.
        if (args.Any(a => a.StartsWith("--supervisor-", StringComparison.Ordinal))) return 2;
        // Any value, even an empty one, requires MILEVAN_HOME and a successful restart
        // authorization before start-up continues.
        if (Environment.GetEnvironmentVariable("MILEVAN_SUPERVISOR_RESTART") is { } token)
        {
            try
            {
                var home = Environment.GetEnvironmentVariable("MILEVAN_HOME");
                // A missing MILEVAN_HOME or a failed authorization stops start-up with 2.
                if (home is null
                    || !SupervisorWatchdog.AuthorizeRestartAsync(
                        home, token,
                        Environment.GetEnvironmentVariable("MILEVAN_SUPERVISOR_TOKEN")).GetAwaiter().GetResult())
                    return 2;
                // Clearing both variables after success keeps processes the app starts later from
                // inheriting them.
                Environment.SetEnvironmentVariable("MILEVAN_SUPERVISOR_RESTART", null);
                Environment.SetEnvironmentVariable("MILEVAN_SUPERVISOR_TOKEN", null);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Supervisor startup held: " + exception.GetType().Name);
                return 2;
            }
        }
        // The credential input is awaited on a worker thread and Main blocks on it, so its exit
        // code becomes the process exit code.
        if (args is ["--configure-macos-authorization-from-stdin"])
        {
            return Task.Run(async () =>
            {
                return await MacAuthorizationCredentialInput.RunAsync(
                    new MileVanDataPaths(),
                    DesktopHost.MacKeychainServiceName);
            }).GetAwaiter().GetResult();
        }

        // Required before any AppKit API.
        NSApplication.Init();

        if (args is ["--native-authorization-test", var probeMode])
            return MileVan.Hosting.Secrets.MacAuthorizationProbeCommand.RunNativeMode(probeMode);
        // Use the Playwright driver bundled in the app resources unless a
        // search path is already configured.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PLAYWRIGHT_DRIVER_SEARCH_PATH")))
            Environment.SetEnvironmentVariable("PLAYWRIGHT_DRIVER_SEARCH_PATH",
                Foundation.NSBundle.MainBundle.ResourcePath);
        // This check relies on the driver search path set just above. It creates and disposes one
        // Playwright instance and exits with 1 on any failure.
        if (args is ["--verify-playwright-driver"])
        {
            try
            {
                using var playwright = Microsoft.Playwright.Playwright.CreateAsync().GetAwaiter().GetResult();
                Console.WriteLine("PASS: bundled Playwright driver started.");
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        _delegate = new AppDelegate();
        NSApplication.SharedApplication.Delegate = _delegate;

        // This runs the AppKit event loop, so the return below is reached only after the loop
        // exits.
        NSApplication.Main(args);
        return 0;
    }
}
