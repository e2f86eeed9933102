namespace SydeTor.Abstractions.Processes;

/// <summary>The console that an embedded task terminal runs on.</summary>
public static class WindowsPseudoConsole
{
    /// <summary>
    /// True where the task terminal's back end (BackgroundShellManager) can run its shell on pipes: cmd.exe on
    /// Windows, /bin/sh -i elsewhere.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindows() || File.Exists("/bin/sh");
}
