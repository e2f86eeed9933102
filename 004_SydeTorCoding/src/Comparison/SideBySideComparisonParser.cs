using System.Text.RegularExpressions;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Comparison;

/// <summary>
/// Builds comparison requests from the dialog, from <c>/versus</c> and <c>/context-engine-test</c>, and from a
/// message of the form <c>lane-a vs lane-b: prompt</c> or <c>context engine on vs off: prompt</c>.
/// </summary>
public static partial class SideBySideComparisonParser
{
    /// <summary>The lane named <paramref name="current"/>, unless it is a native CLI lane and those are excluded.</summary>
    public static CodingLane? ResolvePreferredLane(string? current, IReadOnlyList<CodingLane> lanes, bool excludeNative) =>
        string.IsNullOrWhiteSpace(current)
            ? null
            : lanes.FirstOrDefault(lane => string.Equals(lane.Name, current, StringComparison.OrdinalIgnoreCase)
                && !(excludeNative && lane.IsNative));

    /// <summary>The prompt on one route, with the context engine on (left) and off (right).</summary>
    public static SideBySideComparisonRequest CreateContextEngineAbRequest(
        string prompt, IReadOnlyList<CodingLane> lanes, string laneName, string model)
    {
        var lane = lanes.FirstOrDefault(l => string.Equals(l.Name, laneName, StringComparison.OrdinalIgnoreCase))?.Name ?? laneName;
        return new(SideBySideComparisonMode.ContextEngineAbTest, prompt,
            new SideBySidePaneSpec($"Context Engine ON ({model})", lane, model, true),
            new SideBySidePaneSpec($"Context Engine OFF ({model})", lane, model, false));
    }

    /// <summary>
    /// True when <paramref name="text"/> asks for a comparison; then either <paramref name="request"/> is set or
    /// <paramref name="error"/> says what is wrong. Text that merely contains "vs" between words that are not lanes
    /// is no comparison.
    /// </summary>
    public static bool TryParseNaturalLanguage(string text, IReadOnlyList<CodingLane> lanes, string? currentLane, string? currentModel,
        out SideBySideComparisonRequest request, out string? error)
    {
        request = null!;
        error = null;
        var engine = ContextEngineText().Match(text.Trim());
        if (engine.Success)
            return ContextEngine(engine.Groups["prompt"].Value.Trim(), lanes, currentLane, currentModel, out request, out error);
        var versus = VersusText().Match(text.Trim());
        if (!versus.Success)
            return false;
        var left = Find(lanes, versus.Groups["a"].Value);
        var right = Find(lanes, versus.Groups["b"].Value);
        if (left is null && right is null)
            return false;
        return Versus(left, right, versus.Groups["a"].Value, versus.Groups["b"].Value, versus.Groups["prompt"].Value.Trim(),
            currentLane, currentModel, out request, out error);
    }

    /// <summary>
    /// <c>/versus lane-a vs lane-b: prompt</c> (or <c>/versus lane-a lane-b prompt</c>) and <c>/context-engine-test prompt</c>; false for any other command.
    /// A true result carries either the request or an error to show.
    /// </summary>
    public static bool TryParseSlashCommand(string command, string arg, IReadOnlyList<CodingLane> lanes, string? currentLane, string? currentModel,
        out SideBySideComparisonRequest request, out string? error)
    {
        request = null!;
        error = null;
        if (string.Equals(command, "context-engine-test", StringComparison.OrdinalIgnoreCase))
            return ContextEngine(arg.Trim(), lanes, currentLane, currentModel, out request, out error);
        if (!string.Equals(command, "versus", StringComparison.OrdinalIgnoreCase))
            return false;
        var versus = VersusCommandText().Match(arg.Trim());
        var parts = versus.Success ? [versus.Groups["a"].Value, versus.Groups["b"].Value, versus.Groups["prompt"].Value.Trim()]
            : arg.Trim().Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            error = "Usage: /versus <lane> vs <lane>: <prompt>";
            return true;
        }
        return Versus(Find(lanes, parts[0]), Find(lanes, parts[1]), parts[0], parts[1], parts[2], currentLane, currentModel, out request, out error);
    }

    private static bool ContextEngine(string prompt, IReadOnlyList<CodingLane> lanes, string? currentLane, string? currentModel,
        out SideBySideComparisonRequest request, out string? error)
    {
        request = null!;
        error = null;
        var lane = ResolvePreferredLane(currentLane, lanes, true) ?? lanes.FirstOrDefault(l => !l.IsNative);
        if (prompt.Length == 0)
            error = "Add a prompt to compare with the context engine on and off.";
        else if (lane is null)
            error = "Configure a model route in Settings first.";
        else
            request = CreateContextEngineAbRequest(prompt, lanes, lane.Name, ModelOf(lane, currentLane, currentModel));
        return true;
    }

    private static bool Versus(CodingLane? left, CodingLane? right, string leftName, string rightName, string prompt,
        string? currentLane, string? currentModel, out SideBySideComparisonRequest request, out string? error)
    {
        request = null!;
        error = left is null ? $"No lane named '{leftName}'. Use /lanes to list them."
            : right is null ? $"No lane named '{rightName}'. Use /lanes to list them."
            : left.IsNative || right.IsNative ? "Native CLI lanes cannot answer a plain prompt; compare API model lanes."
            : prompt.Length == 0 ? "Add a prompt to compare."
            : string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase) ? "Choose two different lanes to compare."
            : null;
        if (error is null)
        {
            var leftModel = ModelOf(left!, currentLane, currentModel);
            var rightModel = ModelOf(right!, currentLane, currentModel);
            request = new(SideBySideComparisonMode.ModelVsModel, prompt,
                new SideBySidePaneSpec($"{left!.Name} ({leftModel})", left.Name, leftModel, true),
                new SideBySidePaneSpec($"{right!.Name} ({rightModel})", right.Name, rightModel, true));
        }
        return true;
    }

    /// <summary>The current model on the current lane, else the lane's own.</summary>
    private static string ModelOf(CodingLane lane, string? currentLane, string? currentModel) =>
        string.Equals(lane.Name, currentLane, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(currentModel)
            ? currentModel
            : lane.Model;

    private static CodingLane? Find(IReadOnlyList<CodingLane> lanes, string name) =>
        lanes.FirstOrDefault(lane => string.Equals(lane.Name, name.Trim('@'), StringComparison.OrdinalIgnoreCase));

    [GeneratedRegex(@"^(?:compare\s+)?(?<a>@?[\w.-]+)\s+(?:vs\.?|versus)\s+(?<b>@?[\w.-]+)\s*:\s*(?<prompt>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex VersusText();

    [GeneratedRegex(@"^(?<a>\S+)\s+(?:vs\.?|versus)\s+(?<b>\S+)\s*:\s*(?<prompt>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex VersusCommandText();

    [GeneratedRegex(@"^(?:compare\s+)?context[\s-]?engine\s+on\s+(?:vs\.?|versus)\s+off\s*:\s*(?<prompt>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ContextEngineText();
}
