using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Coding.Projects;

/// <summary>
/// How an app is started, as its <c>.milevan/launch.json</c> says: the program and its arguments, the folder it
/// runs in (relative to the app), extra environment, and when it counts as ready: <c>http</c> once
/// <paramref name="Url"/> (a loopback address) answers, <c>exit</c> once the command ends with code 0.
/// <c>{port}</c> in the arguments, environment or address stands for a free loopback port chosen at launch.
/// </summary>
public sealed record CodingAppLaunchPlan(
    string Command,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory,
    IReadOnlyDictionary<string, string>? Environment,
    string ReadyWhen,
    string? Url,
    int TimeoutSeconds = 60);

/// <summary>Reads an app's launch plan (<c>.milevan/launch.json</c>).</summary>
public static class CodingAppLaunchFile
{
    /// <summary>Where the plan lives, relative to the app's folder.</summary>
    public static readonly string RelativePath = Path.Combine(".milevan", "launch.json");

    /// <summary>How the plan is read and shown for approval.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The plan of the app in <paramref name="root"/>, or null when it has none; a plan that breaks the rules above throws <see cref="InvalidDataException"/>.</summary>
    public static CodingAppLaunchPlan? Read(string root)
    {
        var path = CodingAppPaths.Within(root, RelativePath);
        if (!File.Exists(path)) return null;
        var plan = JsonSerializer.Deserialize<CodingAppLaunchPlan>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("The launch plan is empty.");
        if (string.IsNullOrWhiteSpace(plan.Command))
            throw new InvalidDataException("The launch plan names no command.");
        if (plan.ReadyWhen is not ("http" or "exit"))
            throw new InvalidDataException("The launch plan's readyWhen must be \"http\" or \"exit\".");
        if (plan.ReadyWhen == "http" && (!Uri.TryCreate(plan.Url?.Replace("{port}", "1"), UriKind.Absolute, out var url) ||
            url.Scheme is not ("http" or "https") || !url.IsLoopback))
            throw new InvalidDataException("The launch plan's url must be a loopback http address.");
        if (plan.TimeoutSeconds is < 1 or > 600)
            throw new InvalidDataException("The launch plan's timeoutSeconds must be between 1 and 600.");
        if (plan.WorkingDirectory is { } folder) CodingAppPaths.Within(root, folder);
        return plan with { Arguments = plan.Arguments ?? [] };
    }
}
