using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace SydeTor.Coding.Comparison;

/// <summary>
/// A finished (or stopped) run of one prompt on two routes, as saved in the conversation: both
/// sides with their answers and statistics. Reopening it shows the record; nothing reruns.
/// </summary>
public sealed record SideBySideComparisonRecord
{
    public required string Id { get; init; }

    public required DateTimeOffset StartedUtc { get; init; }

    /// <summary>What kind of comparison ran, as shown to the user.</summary>
    public required string ModeLabel { get; init; }

    public required string Prompt { get; init; }

    public required SideBySidePaneSnapshot Left { get; init; }

    public required SideBySidePaneSnapshot Right { get; init; }

    /// <summary>Whether at least one side has an answer to continue from.</summary>
    [JsonIgnore]
    public bool CanContinueAny => CanContinue(SideBySideContinueChoice.Left) || CanContinue(SideBySideContinueChoice.Right);

    /// <summary>A side needs its answer; combining needs both.</summary>
    public bool CanContinue(SideBySideContinueChoice choice) => choice switch
    {
        SideBySideContinueChoice.Left => Answered(Left),
        SideBySideContinueChoice.Right => Answered(Right),
        _ => Answered(Left) && Answered(Right),
    };

    private static bool Answered(SideBySidePaneSnapshot pane) => !string.IsNullOrWhiteSpace(pane.Text);

    /// <summary>
    /// The message that carries the conversation on from <paramref name="choice"/>: the compared prompt with the
    /// chosen answer, or with both answers to combine the best of them.
    /// </summary>
    public string ContinuationPrompt(SideBySideContinueChoice choice)
    {
        var prompt = new StringBuilder("This prompt was run side by side:\n\n").Append(Prompt).Append("\n\n");
        var panes = choice switch
        {
            SideBySideContinueChoice.Left => new[] { Left },
            SideBySideContinueChoice.Right => [Right],
            _ => [Left, Right],
        };
        prompt.Append(panes.Length == 1
            ? "Continue from this answer; take it as your own and carry the work on."
            : "Continue from the best of both answers: combine what each got right.");
        foreach (var pane in panes)
            prompt.Append("\n\n## ").Append(pane.Label).Append(" (").Append(pane.ModelDisplay ?? pane.LaneName).Append(")\n\n").Append(pane.Text);
        return prompt.ToString();
    }

    /// <summary>The comparison as a Markdown report: the prompt, a statistics table and both answers.</summary>
    public string ToMarkdownReport()
    {
        var culture = CultureInfo.InvariantCulture;
        var report = new StringBuilder()
            .Append("# ").Append(ModeLabel).Append("\n\n")
            .Append("Started ").Append(StartedUtc.ToString("u", culture)).Append("\n\n")
            .Append("## Prompt\n\n").Append(Prompt).Append("\n\n")
            .Append("| | ").Append(Left.Label).Append(" | ").Append(Right.Label).Append(" |\n")
            .Append("| --- | --- | --- |\n");
        void Row(string metric, Func<SideBySidePaneSnapshot, object?> value) =>
            report.Append("| ").Append(metric).Append(" | ").Append(value(Left)).Append(" | ").Append(value(Right)).Append(" |\n");
        Row("Route", p => p.ModelDisplay ?? p.LaneName ?? p.Label);
        Row("Status", p => p.Status);
        Row("Time", p => p.Elapsed.TotalSeconds.ToString("0.0", culture) + "s");
        Row("Tools", p => p.FailedToolCalls > 0 ? $"{p.CompletedToolCalls} ({p.FailedToolCalls} failed)" : p.CompletedToolCalls);
        Row("Tokens", p => p.TotalTokens > 0 ? $"{p.TotalTokens} ({p.InputTokens} in, {p.OutputTokens} out)" : "not reported");
        Row("Length", p => $"{p.WordCount} words, {p.CharacterCount} chars");
        foreach (var pane in new[] { Left, Right })
        {
            report.Append("\n## ").Append(pane.Label).Append("\n\n");
            if (!string.IsNullOrWhiteSpace(pane.ErrorMessage))
                report.Append("Error: ").Append(pane.ErrorMessage).Append("\n\n");
            report.Append(Answered(pane) ? pane.Text : "(no answer)").Append('\n');
        }
        return report.ToString();
    }
}
