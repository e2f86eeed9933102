/*
 * Polls a signed release manifest and, only on request, hands a verified installer script to bash
 * and then asks the app to quit. Start runs one check at once and then one a day on a background
 * task. CheckAsync and InstallAsync share a gate that never waits, so a call that finds the other
 * running returns at once. A check only records the newer manifest and a message; InstallAsync
 * re-checks it, downloads the installer into a fresh temp folder and launches it. State changes
 * raise Changed so listeners reread Busy, Message and AvailableVersion.
 */
using System.Diagnostics;
using Foundation;
using SydeTor.Abstractions.Packaging;

namespace MileVan.App.Services;

/// <summary>
/// Checks, verifies, and starts signed native-macOS updates. A newer version
/// is announced first; nothing is downloaded or changed until the user asks
/// to restart into the update. The daily timer never shuts the app down.
/// </summary>
public sealed class MileVanUpdates : IDisposable
{
    public const string ManifestUrl = "https://lanverel.com/downloads/MileVan-latest.json";

    /// <summary>
    /// PEM public key handed to the update client at construction; manifests and installers are
    /// read through that client.
    /// </summary>
    private const string PublicKey =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIDAk61AZ3hMo2Ro7SQcocSIwoTNx\n2s1JuZnSzlN8ZXAB0Hqb7iA+qxEhb/XT0VMsuNL5ivlPFfaHrK5wJehybg==\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Read once when the instance is created; falls back to 1.0.0 when the bundle has no short
    /// version string.
    /// </summary>
    public string CurrentVersion { get; } = GetInstalledVersion();
    public bool Busy { get; private set; }
    public string? Message { get; private set; }
    /// <summary>
    /// Null until a check records a newer manifest, and null again after Dismiss.
    /// </summary>
    public string? AvailableVersion => _available?.Mac.Version;
    public event Action? Changed;

    // The native bundle carries its release version (the one place the build sets it).
    internal static string GetInstalledVersion() =>
        NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString")?.ToString() ?? "1.0.0";
    /// <summary>
    /// Cancelled by Dispose; it ends the daily loop and is passed to the manifest read, the
    /// installer download and the script write.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One permit shared by checks and installs, taken with a zero timeout so overlapping calls are
    /// dropped instead of queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    private readonly HttpClient _http;
    private readonly SignedAppUpdateClient _client;
    private SignedAppReleaseManifest? _available;
    /// <summary>
    /// Version the user dismissed; automatic checks stay quiet about it, but manual ones still
    /// announce it.
    /// </summary>
    private string? _dismissed;
    private bool _started;
    private readonly bool _enabled;

    public MileVanUpdates(bool enabled = true, HttpClient? httpClient = null)
    {
        _enabled = enabled;
        // The 45-second timeout applies only to the client made here; an injected client keeps its
        // own settings but is still disposed by Dispose.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        _client = new(_http, "MileVan", "stable", PublicKey, SignedAppReleasePlatform.Mac);
    }

    /// <summary>Daily background check; it never shuts the app down.</summary>
    public void Start()
    {
        // Repeated calls, disabled instances and non-macOS hosts do nothing.
        if (!_enabled || _started || !OperatingSystem.IsMacOS()) return;
        _started = true;
        // Fire-and-forget: cancellation from Dispose ends the loop, and CheckAsync catches its own
        // failures, so the task is never awaited.
        _ = Task.Run(async () =>
        {
            try
            {
                await CheckAsync(manual: false);
                using var timer = new PeriodicTimer(TimeSpan.FromDays(1));
                while (await timer.WaitForNextTickAsync(_stop.Token)) await CheckAsync(false);
            }
            catch (OperationCanceledException) { }
        });
    }

    public async Task CheckAsync(bool manual = true)
    {
        if (!_enabled)
        {
            Message = "This application does not have an update feed configured.";
            Changed?.Invoke();
            return;
        }
        if (!OperatingSystem.IsMacOS())
        {
            Message = "Updates for this platform are not published yet.";
            Changed?.Invoke();
            return;
        }

        // If another check or an install holds the gate, this call returns without a message or a
        // Changed event.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            Busy = true;
            if (manual)
            {
                Message = "Checking for updates…";
                Changed?.Invoke();
            }
            var manifest = await _client.ReadAsync(new Uri(ManifestUrl), _stop.Token);
            // Example: after the user dismissed 2.1.0, a daily check that finds 2.1.0 records
            // nothing, while a check that finds 2.2.0, or any manual check, announces it.
            if (_client.IsNewer(manifest, CurrentVersion) &&
                (manual || _dismissed != manifest.Mac.Version))
            {
                _available = manifest;
                Message = $"Lanverel Code {manifest.Mac.Version} is available.";
            }
            else if (manual)
            {
                Message = "Lanverel Code is up to date.";
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            DesktopHost.LogToFile($"Update check failed: {ex.Message}");
            if (manual) Message = "Could not check for updates. " + ex.Message;
        }
        finally
        {
            Busy = false;
            _gate.Release();
            // Raised even for silent automatic checks, so a listener sees Busy return to false.
            Changed?.Invoke();
        }
    }

    public void Dismiss()
    {
        // Remembers the announced version before clearing it; calling this with nothing announced
        // stores null.
        _dismissed = AvailableVersion;
        _available = null;
        Message = null;
        Changed?.Invoke();
    }

    public async Task InstallAsync()
    {
        if (!_enabled) return;
        // Checked before the gate so that no permit is taken when nothing was announced.
        if (_available is null || !await _gate.WaitAsync(0)) return;
        try
        {
            Busy = true;
            Message = "Preparing the verified update…";
            Changed?.Invoke();

            // The only place the app quits — for a native update the user chose
            // to install.
            var state = AppState.Instance;
            // Active work blocks the restart; with no AppState instance the comparison is false
            // and the install goes ahead.
            if (state?.BusyReasons().Count > 0)
                throw new InvalidOperationException("Finish or stop active work before restarting to update.");
            var manifest = _available!;
            // Rechecked against the version read at startup before anything is downloaded.
            if (!_client.IsNewer(manifest, CurrentVersion))
                throw new InvalidOperationException("This update is no longer newer.");

            var plan = _client.Validate(manifest);
            // Validate runs before the download, so a manifest it rejects stops the install before
            // any bytes are fetched; the plan's asset URL, hash and version are passed to the
            // script below.
            var bytes = await _client.ReadInstallerAsync(manifest, _stop.Token);
            // A GUID in N format gives each attempt a new folder, created readable, writable and
            // enterable by the owner only.
            var directory = Path.Combine(Path.GetTempPath(), "milevan-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(
                directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var script = Path.Combine(directory, "install.sh");
            await File.WriteAllBytesAsync(script, bytes, _stop.Token);
            // The script gets no execute bit; it runs because it is passed to bash as an argument.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite);

            // UseShellExecute must be false for ArgumentList, which passes each value as its own
            // argument with no shell quoting.
            var startInfo = new ProcessStartInfo("/bin/bash")
            {
                UseShellExecute = false
            };
            foreach (var argument in new[]
            {
                script,
                "--asset-url", plan.Asset.DownloadUrl,
                "--asset-sha256", plan.Asset.Sha256,
                "--asset-version", plan.Asset.Version,
                "--target-app", NSBundle.MainBundle.BundlePath,
                "--wait-pid", Environment.ProcessId.ToString()
            }) startInfo.ArgumentList.Add(argument);
            // Disposing the Process object releases only its handle; the updater keeps running
            // while the app quits.
            using (Process.Start(startInfo) ?? throw new IOException("Could not start the updater."))
            {
                await DesktopPlatform.InvokeAsync(DesktopPlatform.Quit);
            }
        }
        catch (Exception ex) { Message = "Could not start the update. " + ex.Message; }
        finally { Busy = false; _gate.Release(); Changed?.Invoke(); }
    }

    public void Dispose()
    {
        // Cancelling first stops the loop and aborts in-flight requests before the HTTP client is
        // disposed.
        _stop.Cancel();
        _http.Dispose();
    }
}
