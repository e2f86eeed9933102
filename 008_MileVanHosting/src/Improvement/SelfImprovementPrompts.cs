using System.Text;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>The texts a self-improvement cycle gives its agent and its commit.</summary>
public static class SelfImprovementPrompts
{
    /// <summary>The cycle's request: what was reported, what an earlier installation left, and the checks the fix must pass.</summary>
    public static string Cycle(SelfImprovementItem item, IReadOnlyList<CodingAcceptanceCommand> checks)
    {
        var text = new StringBuilder()
            .Append(item.Kind == SelfImprovementKind.FeatureRequest ? "Implement this feature request" : "Fix this defect")
            .AppendLine(" in this source checkout, with the smallest change that does it.")
            .AppendLine()
            .Append("Title: ").AppendLine(item.Title);
        // Details, repeat counts and evidence appear only when they add something. One report, or
        // no earlier attempt, adds no line.
        if (!string.IsNullOrWhiteSpace(item.Details))
            text.AppendLine("What was observed:").AppendLine(item.Details.Trim());
        if (item.Occurrences > 1)
            text.Append("It was reported ").Append(item.Occurrences).AppendLine(" times.");
        // An install failure is shown so the agent knows a verified fix still did not take effect.
        if (item.ActivationFailure is { } failure)
            text.AppendLine().AppendLine("An earlier verified fix failed to install:").AppendLine(failure.Message);
        if (item.Attempts > 0 && !string.IsNullOrWhiteSpace(item.Evidence))
            text.AppendLine().AppendLine("The last attempt left this evidence:").AppendLine(item.Evidence.Trim());
        text.AppendLine().AppendLine("The host runs these checks after your turn; the fix counts only if they all pass:");
        foreach (var check in checks)
            text.Append("- ").Append(check.Name).Append(": ").Append(check.FileName).Append(' ').AppendLine(string.Join(' ', check.Arguments));
        return text.AppendLine().Append("Do not commit; the host commits a verified fix.").ToString();
    }

    /// <summary>The commit message of the item's verified fix.</summary>
    public static string CommitMessage(SelfImprovementItem item) =>
        (item.Kind == SelfImprovementKind.FeatureRequest ? "Add: " : "Fix: ") + item.Title + Environment.NewLine + Environment.NewLine +
        "Self-improvement item " + item.Id + ".";
}
