namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>Limits for background shells (configuration section <c>Coding:BackgroundShells</c>).</summary>
public sealed class BackgroundShellOptions
{
    /// <summary>Output kept per shell; older output is dropped first.</summary>
    public int MaxOutputCharacters { get; set; } = 1_000_000;

    /// <summary>How many characters one output read returns at most.</summary>
    public int MaxWindowCharacters { get; set; } = 64 * 1024;

    /// <summary>How long a stop waits for the process tree to exit before reporting cleanup as pending.</summary>
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(5);
}
