/*
 * Manages a per-user macOS launchd agent that runs the watchdog for one profile. The agent label
 * and the plist file name derive from a SHA-256 of the profile's full path, so each profile gets a
 * separate agent. Install, suspend and uninstall each run inside the supervision store's
 * RegistrationAsync, read the stored state, and refuse to touch a plist whose label or arguments
 * belong to another registration. They then drive /bin/launchctl bootout and bootstrap. Install
 * re-reads the state between bootout and bootstrap, and records WatchdogRegistered only if the
 * generation it started from is still current.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SydeTor.Coding.Supervision;

namespace MileVan.Hosting.Supervision;

/// <summary>
/// Installs the per-user OS registration for the external completion watchdog.
/// The app records and displays any failure; it never tries to become an admin.
/// </summary>
public static class WatchdogRegistration
{
    /// <summary>
    /// Uses the first 20 hex digits of the hash, lowercased; relative and absolute spellings of one
    /// profile map to the same label.
    /// </summary>
    public static string Label(string profile) =>
        "com.brinonia.milevan.supervisor." +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(profile))))[..20].ToLowerInvariant();
    /// <summary>
    /// Runs at load and is restarted after any unsuccessful exit, at most once every 30 seconds;
    /// its process group is left running when the job stops.
    /// </summary>
    public static string MacPlist(string executable, string profile) => new XDocument(new XDeclaration("1.0", "UTF-8", null),
        new XElement("plist", new XAttribute("version", "1.0"), new XElement("dict",
            new XElement("key", "Label"), new XElement("string", Label(profile)),
            new XElement("key", "ProgramArguments"), new XElement("array",
                new[] { executable, "--supervisor-watchdog", Path.GetFullPath(profile) }.Select(a => new XElement("string", a))),
            new XElement("key", "RunAtLoad"), new XElement("true"),
            new XElement("key", "AbandonProcessGroup"), new XElement("true"),
            new XElement("key", "KeepAlive"), new XElement("dict",
                new XElement("key", "SuccessfulExit"), new XElement("false")),
            new XElement("key", "ThrottleInterval"), new XElement("integer", "30")))).ToString();

    /// <summary>
    /// Supplies the uid for the gui/&lt;uid&gt; launchctl domain.
    /// </summary>
    [DllImport("libc")] private static extern uint getuid();

    // Returns the per-user LaunchAgents plist path.
    private static string RegistrationPath(string profile) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents", Label(profile) + ".plist");

    /// <summary>
    /// A file may be replaced or unloaded only if it is absent or carries this profile's label and
    /// watchdog arguments. A symbolic link is refused even when dangling, because LinkTarget is
    /// checked before File.Exists.
    /// </summary>
    private static void CheckOwnedFile(string path, string profile)
    {
        if (new FileInfo(path).LinkTarget is not null) throw new IOException("The watchdog registration must not be a symbolic link.");
        if (!File.Exists(path)) return;
        // A file without a root dict throws rather than being overwritten.
        var dict = XDocument.Load(path).Root?.Element("dict") ?? throw new InvalidDataException("Invalid watchdog registration.");
        var values = dict.Elements().ToArray();
        var label = Array.FindIndex(values, e => e.Name == "key" && e.Value == "Label");
        var program = Array.FindIndex(values, e => e.Name == "key" && e.Value == "ProgramArguments");
        // Plist dictionaries pair each key with the element that follows it. Ownership needs
        // exactly three program arguments, with the watchdog switch second and this profile third,
        // either as the string written or as its full path.
        if (label < 0 || label + 1 >= values.Length || values[label + 1].Value != Label(profile) ||
            program < 0 || program + 1 >= values.Length || values[program + 1].Elements("string").Select(e => e.Value).ToArray() is not [_, "--supervisor-watchdog", var owned] || (owned != profile && owned != Path.GetFullPath(profile)))
            throw new InvalidDataException("Another registration owns this path.");
    }

    public static async Task InstallAsync(string executable, string profile, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("External watchdog registration is verified on macOS.");
        await SupervisorArtifact.VerifyAsync(executable, ct).ConfigureAwait(false);
        var store = new SupervisionStore(MileVanDataPaths.OpenExisting(profile), true);
        await store.RegistrationAsync(async () =>
        {
            var state = await store.ReadAsync(ct).ConfigureAwait(false);
            // Aborts if supervision is off or has exited, or if the stored executable or artifact
            // differs from what is being installed.
            if (state.Mode == SupervisionMode.Off || state.Exit != SupervisorExit.None || state.Executable != executable || !SupervisorArtifact.Matches(state))
                throw new InvalidOperationException("Watchdog registration was superseded or the installed app changed.");
            var path = RegistrationPath(profile);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            CheckOwnedFile(path, profile);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The plist is written to a temp file and then moved over the target in one step; the
            // finally deletes the temp only if the move did not happen.
            try { await File.WriteAllTextAsync(temp, MacPlist(state.WatchdogExecutable, profile), ct).ConfigureAwait(false); File.Move(temp, path, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            var target = "gui/" + getuid();
            // bootout can fail when no agent is loaded, so its exit code is not checked.
            await LaunchCtlAsync(new[] { "bootout", target + "/" + Label(profile) }, false, ct).ConfigureAwait(false);
            var current = await store.ReadAsync(ct).ConfigureAwait(false);
            // Re-checks after the bootout, so a control that advanced the generation or exited
            // meanwhile leaves the agent unloaded.
            if (current.Generation != state.Generation || current.Exit != SupervisorExit.None || !SupervisorArtifact.Matches(current))
                throw new InvalidOperationException("A newer control suspended watchdog registration.");
            await LaunchCtlAsync(new[] { "bootstrap", target, path }, true, ct).ConfigureAwait(false);
            // Sets WatchdogRegistered only if the generation still matches; otherwise the lambda
            // returns null.
            await store.UpdateAsync(s => s.Generation == state.Generation ? s with { WatchdogRegistered = true } : null, ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }

    public static async Task SuspendAsync(string profile, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsMacOS()) return;
        var store = new SupervisionStore(MileVanDataPaths.OpenExisting(profile), true);
        await store.RegistrationAsync(async () =>
        {
            var state = await store.ReadAsync(ct).ConfigureAwait(false);
            // While supervision is running and not exited, nothing is unloaded and the callback
            // returns false; the plist file is left in place in every case.
            if (state.Exit == SupervisorExit.None && state.Mode != SupervisionMode.Off) return false;
            CheckOwnedFile(RegistrationPath(profile), profile);
            await LaunchCtlAsync(new[] { "bootout", "gui/" + getuid() + "/" + Label(profile) }, false, ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }

    public static async Task UninstallAsync(string profile, long generation, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsMacOS()) return;
        var store = new SupervisionStore(MileVanDataPaths.OpenExisting(profile), true);
        await store.RegistrationAsync(async () =>
        {
            var state = await store.ReadAsync(ct).ConfigureAwait(false);
            // Only the caller's generation may remove the agent, and only once supervision is Off.
            if (state.Generation != generation || state.Mode != SupervisionMode.Off) return false;
            var path = RegistrationPath(profile);
            CheckOwnedFile(path, profile);
            // Nothing recorded and no file means the agent is already uninstalled.
            if (!state.WatchdogRegistered && !File.Exists(path)) return true;
            await LaunchCtlAsync(new[] { "bootout", "gui/" + getuid() + "/" + Label(profile) }, false, ct).ConfigureAwait(false);
            if (File.Exists(path)) File.Delete(path);
            await store.UpdateAsync(s => s.Generation == generation ? s with { WatchdogRegistered = false } : null, ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Repair the invariant that every running control whose harness
    /// may run inside the watchdog's process group has a valid watchdog.</summary>
    public static async Task EnsureRunningAsync(string executable, string profile, CancellationToken ct = default)
    {
        var store = new SupervisionStore(MileVanDataPaths.OpenExisting(profile), true);
        // A null result returns without installing; otherwise the handle is disposed at once and
        // installation proceeds.
        using (var existing = store.TryOwn("watchdog")) if (existing is null) return;
        await InstallAsync(executable, profile, ct).ConfigureAwait(false);
    }

    private static async Task LaunchCtlAsync(string[] arguments, bool requireSuccess, CancellationToken ct)
    {
        var info = new ProcessStartInfo("/bin/launchctl") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var child = Process.Start(info) ?? throw new IOException("Watchdog login registration could not start.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 15-second limit is linked to ct, so either one ends the wait; the finally then kills
        // the process tree and waits for it to exit before the cancellation propagates.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try { await child.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        finally
        {
            if (!child.HasExited)
            {
                child.Kill(true);
                await child.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        // Only bootstrap requires a zero exit code.
        if (requireSuccess && child.ExitCode != 0) throw new IOException("Watchdog login registration failed; supervision remains visible in the app.");
    }
}
