/*
 * Checks the installed app bundle the supervisor relies on. It reads the signing identity and
 * verifies the signature with codesign. It hashes the executable, the bundle's CodeResources seal
 * and the bundled watchdog with SHA-256. Matches compares these live values with those recorded in
 * a SupervisionState. Bundle locates the bundle root and is used by the identity, seal and
 * verification paths.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using SydeTor.Coding.Supervision;

namespace MileVan.Hosting.Supervision;

public static class SupervisorArtifact
{
    public sealed record SigningIdentity(string? Identifier, string? Team);
    /// <summary>
    /// Both output streams are read while the child runs, so a full pipe cannot stall it. After 30
    /// seconds or on cancellation, the process tree is killed and awaited before the exception
    /// surfaces.
    /// </summary>
    public static async Task<SigningIdentity> ReadSigningIdentityAsync(string executable, CancellationToken ct)
    {
        var bundle = Bundle(executable) ?? throw new InvalidDataException("A native app bundle is required.");
        var startInfo = new ProcessStartInfo("/usr/bin/codesign")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in new[] { "-d", "--verbose=4", bundle })
            startInfo.ArgumentList.Add(argument);
        using var child = Process.Start(startInfo) ?? throw new IOException("Could not read the app's signing identity.");
        var output = child.StandardOutput.ReadToEndAsync(ct);
        var error = child.StandardError.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try { await child.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        finally
        {
            if (!child.HasExited)
            {
                child.Kill(true);
                await child.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        // Both streams are searched together. SingleOrDefault throws if a prefix appears on more
        // than one line, and a team of "not set" counts as unsigned.
        var lines = (await output.ConfigureAwait(false) + "\n" + await error.ConfigureAwait(false)).Split('\n');
        var identifier = lines.SingleOrDefault(line => line.StartsWith("Identifier=", StringComparison.Ordinal))?["Identifier=".Length..].Trim();
        var team = lines.SingleOrDefault(line => line.StartsWith("TeamIdentifier=", StringComparison.Ordinal))?["TeamIdentifier=".Length..].Trim();
        if (child.ExitCode != 0 || string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(team) || team == "not set")
            throw new InvalidDataException("The installed app has no verified publisher identity.");
        return new SigningIdentity(identifier, team);
    }
    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// Expects an executable directly inside Contents/MacOS and returns the directory above
    /// Contents. For example, /Applications/A.app/Contents/MacOS/a gives /Applications/A.app. Any
    /// other layout returns null.
    /// </summary>
    public static string? Bundle(string executable)
    {
        var macOs = Directory.GetParent(executable);
        if (macOs?.Name != "MacOS" || macOs.Parent?.Name != "Contents") return null;
        return macOs.Parent.Parent?.FullName;
    }
    /// <summary>
    /// Returns null outside a bundle. Hash throws if CodeResources is missing.
    /// </summary>
    public static string? Seal(string executable)
    {
        var bundle = Bundle(executable);
        return bundle is null ? null : Hash(Path.Combine(bundle, "Contents", "_CodeSignature", "CodeResources"));
    }
    /// <summary>
    /// Works only on macOS and throws unless the contents directory and bundled helper are found
    /// and both ownership checks pass.
    /// </summary>
    public static string WatchdogExecutable(string executable)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("The installed watchdog is verified on macOS.");
        var contents = MileVan.Hosting.Secrets.MacVaultBridge.ContentsDirectory(executable);
        var helper = MileVan.Hosting.Secrets.MacVaultBridge.BundledHelper(executable);
        if (contents is null || helper is null
            || !MileVan.Hosting.Secrets.MacVaultBridge.IsOwnedAppExecutable(contents, executable)
            || !MileVan.Hosting.Secrets.MacVaultBridge.IsUnlinkedOwnedFile(contents, helper))
            throw new InvalidDataException("The signed app's bundled watchdog is unavailable.");
        return helper;
    }
    /// <summary>
    /// On macOS, the watchdog's path and hash must match as well. IO, access and InvalidData errors
    /// mean no match instead of propagating.
    /// </summary>
    public static bool Matches(SupervisionState s)
    {
        try
        {
            return s.Executable is { } path && File.Exists(path) && Hash(path) == s.ExecutableHash && Seal(path) == s.BundleSealHash
                && (!OperatingSystem.IsMacOS() || (s.WatchdogExecutable == WatchdogExecutable(path) && Hash(s.WatchdogExecutable) == s.WatchdogHash));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }
    /// <summary>
    /// Off macOS, only the fully qualified path and the file's existence are checked. On macOS,
    /// codesign must exit with 0 within 30 seconds.
    /// </summary>
    public static async Task VerifyAsync(string executable, CancellationToken ct)
    {
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            throw new InvalidDataException("The installed executable is unavailable.");
        if (OperatingSystem.IsMacOS())
        {
            var bundle = Bundle(executable) ?? throw new InvalidDataException("The watchdog requires the signed native app bundle.");
            var startInfo = new ProcessStartInfo("/usr/bin/codesign")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            foreach (var argument in new[] { "--verify", "--deep", "--strict", bundle })
                startInfo.ArgumentList.Add(argument);
            using var child = Process.Start(startInfo) ?? throw new IOException("Could not verify the installed app.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            try { await child.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
            finally { if (!child.HasExited) { child.Kill(true); await child.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); } }
            if (child.ExitCode != 0) throw new InvalidDataException("The installed app signature did not verify.");
        }
    }
}
