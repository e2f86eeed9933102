using System.Diagnostics;

namespace SydeTor.Missions.Support;

/// <summary>
/// The environment overrides a structured command may carry. Names that decide which program runs
/// or what it loads (PATH and the loader variables) are reserved and refused before launch.
/// </summary>
public static class MissionCommandEnvironment
{
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "PATH", "PATHEXT", "COMSPEC", "LD_PRELOAD", "LD_LIBRARY_PATH", "DYLD_INSERT_LIBRARIES", "DYLD_LIBRARY_PATH"
    };

    /// <summary>Throws <see cref="ArgumentException"/> for a name that cannot be set or is reserved.</summary>
    public static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['=', '\0']) >= 0)
            throw new ArgumentException("Invalid environment variable name. The command was not started.");
        if (Reserved.Contains(name))
            throw new ArgumentException($"The environment variable {name} is reserved and cannot be overridden. The command was not started.");
    }

    /// <summary>Sets the overrides on the start info; null leaves the inherited environment as it is.</summary>
    public static void Register(ProcessStartInfo start, IReadOnlyDictionary<string, string>? environment)
    {
        if (environment is null)
            return;
        foreach (var (name, value) in environment)
        {
            ValidateName(name);
            start.Environment[name] = value;
        }
    }
}
