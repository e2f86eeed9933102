/*
 * Checks a remote release manifest for a newer Mac build and, on request, hands the validated
 * asset to a separately started installer script before quitting the app. Start runs a background
 * loop that checks once and then daily until Dispose cancels _stop. CheckAsync and InstallAsync
 * share _gate, so only one runs at a time, and a caller arriving while it is held returns at once
 * instead of waiting. State lives in _available, _dismissed, Busy and Message, and Changed tells
 * the UI to re-read it. Scheduled checks stay quiet and respect a dismissed version, while manual
 * checks always report and ignore the dismissal.
 */
using Foundation;
using SydeTor.Abstractions.Packaging;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MileVan.App.Services;

/// <summary>
/// Self-updating from signed releases. The only maintenance job end users
/// should ever perform again is downloading MileVan once.
/// </summary>
public sealed class MileVanUpdates : IDisposable
{
    public const string ManifestUrl = "https://lanverel.example/downloads/MileVan-latest.json";
    private const string SigningPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIDAk61AZ3hMo2Ro7SQcocSIwoTNx\n2s1JuZnSzlN8ZXAB0Hqb7iA+qxEhb/XT0VMsuNL5ivlPFfaHrK5wJehybg==\n-----END PUBLIC KEY-----";
    private readonly SignedAppUpdateClient _client;
    /// <summary>
    /// The 45-second timeout bounds each manifest and installer read made through _client.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// A count of one, always tried with a zero timeout, so an overlapping check or install is
    /// dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    private SignedAppReleaseManifest? _available;
    /// <summary>
    /// Version the user dismissed; scheduled checks do not offer it again, but a manual check still
    /// does.
    /// </summary>
    private string? _dismissed;
    private bool _started;
    public event Action? Changed;
    /// <summary>
    /// Read once from the bundle's short version string, falling back to "1.0.0" when the key is
    /// absent; every IsNewer comparison uses this value.
    /// </summary>
    public string CurrentVersion { get; } = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString")?.ToString() ?? "1.0.0";
    public bool Busy { get; private set; }
    public string? Message { get; private set; }
    public string? AvailableVersion => _available?.Mac.Version;
    public MileVanUpdates() => _client = new(_http, "MileVan", "stable", SigningPublicKeyPem, SignedAppReleasePlatform.Mac);
    /// <summary>Checks shortly after launch and then at a deliberately modest
    /// cadence; failures are silent for scheduled checks so offline use is not noisy.</summary>
    public void Start()
    {
        // _started turns repeated Start calls into no-ops, and no loop is ever scheduled off
        // macOS.
        if (_started || !OperatingSystem.IsMacOS()) return; _started = true;
        _ = Task.Run(async () =>
        {
            try
            {
                await CheckAsync(manual: false);
                // When _stop is cancelled, the daily wait throws OperationCanceledException, which
                // the catch below swallows to end the loop quietly.
                using var timer = new PeriodicTimer(TimeSpan.FromDays(1));
                while (await timer.WaitForNextTickAsync(_stop.Token)) await CheckAsync(manual: false);
            }
            catch (OperationCanceledException) { }
        });
    }
    public async Task CheckAsync(bool manual = true)
    {
        if (!OperatingSystem.IsMacOS()) { Message = "Updates for this platform are not published yet."; Changed?.Invoke(); return; }
        // If another check or install holds the gate, this returns without touching Busy, Message
        // or Changed.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            Busy = true; if (manual) { Message = "Checking for updates…"; Changed?.Invoke(); }
            var latest = await _client.ReadAsync(new(ManifestUrl), _stop.Token);
            // Example: if IsNewer reports 1.3.0 as newer and the user earlier dismissed 1.3.0, a
            // scheduled check skips it, but a manual check offers it again.
            if (_client.IsNewer(latest, CurrentVersion) && (manual || _dismissed != latest.Mac.Version))
            {
                // This return still runs the finally block, so Busy is cleared, the gate is
                // released and Changed fires.
                _available = latest; Message = $"Lanverel Code {latest.Mac.Version} is available."; return;
            }
            if (manual) Message = "Lanverel Code is up to date.";
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
        catch (Exception e) { DesktopHost.LogToFile("Update check failed: " + e.Message); if (manual) Message = "Could not check for updates. " + e.Message; }
        finally { Busy = false; _gate.Release(); Changed?.Invoke(); }
    }
    /// <summary>
    /// If nothing was offered, AvailableVersion is null and _dismissed resets to null, so no
    /// version stays suppressed.
    /// </summary>
    public void Dismiss() { _dismissed = AvailableVersion; _available = null; Message = null; Changed?.Invoke(); }
    /// <summary>Validates the signed release, hands the verified asset to a detached
    /// installer script and quits. Active work blocks the handoff rather than
    /// being interrupted.</summary>
    public async Task InstallAsync()
    {
        // With no offered manifest, or with the gate already held, this returns without changing
        // any state.
        if (_available is null || !await _gate.WaitAsync(0)) return;
        try
        {
            Busy = true; Message = "Preparing the verified update…"; Changed?.Invoke();
            // Any busy reason from AppState aborts the install; the catch turns the exception text
            // into Message.
            if ((AppState.Instance?.BusyReasons().Count ?? 0) > 0)
                throw new InvalidOperationException("Finish or stop active work before restarting to update.");
            var manifest = _available;
            if (!_client.IsNewer(manifest, CurrentVersion)) throw new InvalidOperationException("This update is no longer newer.");
            var prepared = _client.Validate(manifest);
            var installer = await _client.ReadInstallerAsync(manifest, _stop.Token);
            // Each attempt gets its own unique directory under the temp path, created with
            // owner-only read, write and execute.
            var work = Path.Combine(Path.GetTempPath(), "milevan-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            var script = Path.Combine(work, "install.sh");
            await File.WriteAllBytesAsync(script, installer, _stop.Token);
            // The script needs no execute bit because bash receives it as its first argument.
            File.SetUnixFileMode(script, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            var psi = new ProcessStartInfo("/bin/bash") { UseShellExecute = false };
            // ArgumentList passes each value as its own argument with no shell parsing; --wait-pid
            // gives the script this process's id.
            foreach (var a in new[] { script, "--asset-url", prepared.Asset.DownloadUrl, "--asset-sha256", prepared.Asset.Sha256, "--asset-version", prepared.Asset.Version, "--target-app", NSBundle.MainBundle.BundlePath, "--wait-pid", Environment.ProcessId.ToString() }) psi.ArgumentList.Add(a);
            using var process = Process.Start(psi) ?? throw new IOException("Could not start the updater.");
            // The quit is started only after the updater process has launched, since a failed
            // launch throws first.
            await DesktopPlatform.InvokeAsync(DesktopPlatform.Quit);
        }
        catch (Exception e) { Message = "Could not start the update. " + e.Message; }
        finally { Busy = false; _gate.Release(); Changed?.Invoke(); }
    }
    /// <summary>
    /// Cancelling _stop ends the daily loop and aborts any read still in flight.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _http.Dispose(); }
}
