using System.Diagnostics;

namespace SydeTor.Missions;

/// <summary>Runs a command string through the platform shell (cmd.exe on Windows, /bin/sh elsewhere), matching <c>shell.exec</c>.</summary>
public static class PlatformShell
{
    /// <summary>
    /// The command string is passed as a single argument after /c or -c, and the shell parses it.
    /// </summary>
    public static void SetCommand(ProcessStartInfo start, string command)
    {
        if (OperatingSystem.IsWindows())
        {
            start.FileName = "cmd.exe";
            start.ArgumentList.Add("/c");
            start.ArgumentList.Add(command);
        }
        else
        {
                start.FileName = "/bin/sh";
                start.ArgumentList.Add("-c");
                start.ArgumentList.Add(command);
            }
        }

    /// <summary>
    /// cmd.exe does not parse its command line with CommandLineToArgvW. The authored command is
    /// therefore passed verbatim as <c>/s /c "..."</c> instead of being quoted by the runtime's
    /// argument splitting, which preserves Windows backslash paths and embedded quotes exactly.
    /// </summary>
    public static void UseVerbatimCommandLine(ProcessStartInfo start)
    {
        string? authored;
        // Only Windows with the exact ["/c", command] shape produced by SetCommand is rewritten;
        // any other shape is left alone.
        if (OperatingSystem.IsWindows() && start.ArgumentList is { Count: 2 } list &&
            list[0] == "/c")
        {
            authored = list[1];
        }
        else
        {
            return;
        }

        start.ArgumentList.Clear();
        // /s tells cmd.exe to strip only the outer quotes added here, so the authored text reaches
        // cmd.exe unchanged.
        start.Arguments = "/s /c \"" + authored + "\"";
    }

    public static void RemoveParentSdkOverrides(ProcessStartInfo start)
    {
        // A worker spawned by another SDK process (for example when a developer
        // launches the app from Visual Studio) inherits that process' MSBuild
        // SDK resolver roots. Generated MSBuild projects in unrelated worktrees
        // then cannot find their SDKs. The worker is an independent application;
        // its builds must resolve SDKs from that project and global.json.
        start.Environment.Remove("MSBuildSDKsPath");
        start.Environment.Remove("MSBuildExtensionsPath");
    }
}
