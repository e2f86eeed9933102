using System.Collections.Concurrent;
using System.Diagnostics;

namespace SydeTor.Coding.Native;

/// <summary>What an installed native CLI offers, read from its own help output.</summary>
internal static class NativeCliCapabilities
{
    private static readonly ConcurrentDictionary<string, string> HelpCache = new(StringComparer.Ordinal);

    /// <summary>
    /// True when the help printed by <paramref name="executable"/> with <paramref name="helpArguments"/>
    /// lists <paramref name="flag"/>. The help is read once per executable and arguments; a CLI that
    /// cannot be run supports nothing.
    /// </summary>
    public static bool Supports(string executable, string flag, params string[] helpArguments)
    {
        var key = executable + "\0" + string.Join('\0', helpArguments);
        var help = HelpCache.GetOrAdd(key, _ => ReadHelp(executable, helpArguments));
        return help.Contains(flag, StringComparison.Ordinal);
    }

    /// <summary>The first candidate that is an existing file, or null.</summary>
    public static string? ResolveExecutable(IEnumerable<string> candidates) => candidates.FirstOrDefault(File.Exists);

    private static string ReadHelp(string executable, string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(executable)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null)
                return "";
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(15_000))
            {
                process.Kill(entireProcessTree: true);
                return "";
            }
            return output.Result + "\n" + error.Result;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return "";
        }
    }
}

/// <summary>Where a discovered codex executable really lives.</summary>
internal static class CodexCliLaunchPath
{
    /// <summary>The final target of a symbolic link (a Homebrew or npm shim), or null when the path is not a link.</summary>
    public static string? Resolve(string path)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget is null)
            return null;
        return info.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
    }
}

/// <summary>Which native agent a prompt is written for.</summary>
internal enum PromptKind
{
    Codex = 0
}

/// <summary>What a native CLI's tool calls may change, by canonical tool name.</summary>
internal static class NativeToolSideEffects
{
    /// <summary>The side effect of one Codex tool item.</summary>
    public static SydeTor.Agent.Catalog.ToolSideEffect Codex(string name, System.Text.Json.Nodes.JsonObject input) => name switch
    {
        CodexNativeLaneRunner.CommandToolName => SydeTor.Agent.Catalog.ToolSideEffect.ProcessExec,
        CodexNativeLaneRunner.FileChangeToolName => SydeTor.Agent.Catalog.ToolSideEffect.LocalWrite,
        CodexNativeLaneRunner.WebSearchToolName => SydeTor.Agent.Catalog.ToolSideEffect.Network,
        CodexNativeLaneRunner.McpToolName => SydeTor.Agent.Catalog.ToolSideEffect.External,
        _ => SydeTor.Agent.Catalog.ToolSideEffect.Mixed
    };
}
