namespace SydeTor.Abstractions.Processes;

/// <summary>The Windows pseudo console (ConPTY) that an embedded task terminal needs.</summary>
public static class WindowsPseudoConsole
{
    /// <summary>True on Windows 10 1809 (build 17763) and later, where the pseudo console API exists.</summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763);
}
