using System.Diagnostics;

namespace SydeTor.Coding.Computer;

/// <summary>The person's own Chrome: where its profile lives, where it publishes its debugging address, and its setup page.</summary>
public static class PersonalChromeConnection
{
    /// <summary>The page of Chrome (144 and newer) where the person turns on remote debugging of this browser.</summary>
    public const string SetupUrl = "chrome://inspect/#remote-debugging";

    /// <summary>Chrome's default user data folder on this system.</summary>
    public static string DefaultUserDataDirectory { get; } =
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Google", "Chrome")
            : OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "google-chrome");

    /// <summary>Opens Chrome at its remote-debugging setup page, where the person allows connections to this browser.</summary>
    public static void OpenSetup()
    {
        var start = OperatingSystem.IsMacOS() ? new ProcessStartInfo("open", ["-a", "Google Chrome", SetupUrl])
            : OperatingSystem.IsWindows() ? new ProcessStartInfo("cmd", ["/c", "start", "", "chrome", SetupUrl])
            : new ProcessStartInfo("google-chrome", [SetupUrl]);
        start.UseShellExecute = false;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Chrome could not be started.");
    }

    /// <summary>
    /// The DevTools address the running Chrome of <paramref name="userDataDirectory"/> (default folder when empty)
    /// publishes in its DevToolsActivePort file once remote debugging is on, or null when it publishes none.
    /// </summary>
    public static string? ReadEndpoint(string? userDataDirectory)
    {
        var file = Path.Combine(string.IsNullOrWhiteSpace(userDataDirectory) ? DefaultUserDataDirectory : userDataDirectory, "DevToolsActivePort");
        if (!File.Exists(file)) return null;
        var lines = File.ReadAllLines(file);
        return lines.Length >= 2 && int.TryParse(lines[0].Trim(), out var port)
            ? $"ws://127.0.0.1:{port}{lines[1].Trim()}"
            : null;
    }
}
