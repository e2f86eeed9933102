/*
 * Groups the Entries list into rows and renders them directly through the render tree builder.
 * Rows walks the entries once and passes most of them through unchanged. Runs of finished tool
 * calls that share a local day become one row, keyed by the first call. BuildRenderTree emits a
 * day separator before each row whose local date differs from the previous row's. It then renders
 * either an activity toggle with a details panel or the caller's EntryContent. The _expanded set
 * of entry ids survives across renders, so Toggle decides which groups show their calls on the
 * next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using MileVan.Hosting;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Renders a session's entries with a day separator whenever the local calendar day changes,
/// and folds consecutive finished tool calls of the same day into one expandable activity row.
/// </summary>
public class SessionTranscript : ComponentBase
{
    /// <summary>
    /// Tools is null for a plain entry; for a group it holds every folded call, the first one
    /// included, and Entry is that first call.
    /// </summary>
    private sealed record Row(
        TranscriptEntry Entry,
        IReadOnlyList<ToolCallEntry>? Tools = null);

    /// <summary>
    /// Ids of the groups the user has opened; ordinal comparison means an id matches only when its
    /// text is exactly equal.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);

    [Parameter, EditorRequired]
    public IReadOnlyList<TranscriptEntry> Entries { get; set; } = Array.Empty<TranscriptEntry>();

    [Parameter, EditorRequired]
    public RenderFragment<TranscriptEntry> EntryContent { get; set; } = default!;

    private IEnumerable<Row> Rows()
    {
        var index = 0;
        while (index < Entries.Count)
        {
            var current = Entries[index++];
            // A tool call in any state other than Completed or Failed is emitted alone, the same
            // way as a non-tool entry.
            if (current is not ToolCallEntry first || !IsFinishedAttempt(first))
            {
                yield return new Row(current);
                continue;
            }

            var day = first.AtUtc.ToLocalTime().Date;
            var tools = new List<ToolCallEntry> { first };
            // Stops at the first entry that is not a finished call or that falls on another local
            // day, leaving index on it for the outer loop; finished calls A and B on one day
            // followed by C on the next give the groups [A, B] and [C].
            while (index < Entries.Count &&
                Entries[index] is ToolCallEntry next &&
                IsFinishedAttempt(next) &&
                next.AtUtc.ToLocalTime().Date == day)
            {
                tools.Add(next);
                index++;
            }

            yield return new Row(first, tools);
        }
    }

    private static bool IsFinishedAttempt(ToolCallEntry tool) =>
        tool.State is ToolCallState.Completed or ToolCallState.Failed;

    private static string ActivityState(IReadOnlyList<ToolCallEntry> tools)
    {
        // Three calls with two failures give "2 failed attempts", one failure gives "1 failed
        // attempt", and no failures give "Completed".
        var failed = tools.Count(tool => tool.State == ToolCallState.Failed);
        return failed == 0
            ? "Completed"
            : $"{failed} failed {(failed == 1 ? "attempt" : "attempts")}";
    }

    private void Toggle(string id)
    {
        // Add returns false when the id is already present, so a second click on the same group
        // removes it and collapses the group.
        if (!_expanded.Add(id))
        {
            _expanded.Remove(id);
        }
    }

    private static string Names(IReadOnlyList<ToolCallEntry> tools)
    {
        // Repeated tool names are collapsed before counting; five distinct names a, b, c, d, e
        // produce "a, b, c +2 more".
        var names = tools.Select(tool => tool.ToolName).Distinct(StringComparer.Ordinal).ToArray();
        return string.Join(", ", names.Take(3)) + (names.Length > 3 ? $" +{names.Length - 3} more" : "");
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Starts as null, so the first row always gets a separator.
        DateTime? day = null;
        foreach (var row in Rows())
        {
            var entryDay = row.Entry.AtUtc.ToLocalTime().Date;
            // The date comes from the row's first entry; a group only ever holds calls from one
            // local day, so the separator also holds for the rest of the group.
            if (day != entryDay)
            {
                day = entryDay;
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "sess-day");
                __builder.AddAttribute(2, "role", "separator");
                __builder.AddAttribute(3, "aria-label", AppNavigation.DayLabel(entryDay));
                __builder.OpenElement(4, "span");
                __builder.AddAttribute(5, "class", "sess-day__label");
                __builder.AddAttribute(6, "title", entryDay.ToString("D"));
                __builder.AddContent(7, AppNavigation.DayLabel(entryDay));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            if (row.Tools is not null)
            {
                var expanded = _expanded.Contains(row.Entry.Id);
                var panelId = "activity-" + row.Entry.Id;
                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "sess-activity");
                // The key is the group's first entry id, which lets the diff keep each group
                // element matched to its entry when the rows around it shift.
                __builder.SetKey(row.Entry.Id);
                __builder.OpenElement(10, "button");
                __builder.AddAttribute(11, "type", "button");
                __builder.AddAttribute(12, "class", "sess-activity__toggle");
                __builder.AddAttribute(13, "aria-expanded", expanded ? "true" : "false");
                __builder.AddAttribute(14, "aria-controls", panelId);
                __builder.AddAttribute(15, "title", expanded ? "Hide tool activity" : "Show tool activity");
                __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(row.Entry.Id)));
                __builder.AddMarkupContent(17, "<span class=\"sess-activity__chevron\" aria-hidden=\"true\">›</span>\n                ");
                __builder.OpenElement(18, "span");
                __builder.AddAttribute(19, "class", "sess-activity__count");
                __builder.AddContent(20, row.Tools.Count);
                __builder.AddContent(21, " ");
                __builder.AddContent(22, row.Tools.Count == 1 ? "tool call" : "tool calls");
                __builder.CloseElement();
                __builder.AddMarkupContent(23, "\n                ");
                __builder.OpenElement(24, "span");
                __builder.AddAttribute(25, "class", "sess-activity__names");
                __builder.AddContent(26, Names(row.Tools));
                __builder.CloseElement();
                __builder.AddMarkupContent(27, "\n                ");
                __builder.OpenElement(28, "span");
                __builder.AddAttribute(29, "class", "sess-activity__state");
                __builder.AddContent(30, ActivityState(row.Tools));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(31, "\n            ");
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "id", panelId);
                __builder.AddAttribute(34, "class", "sess-activity__details");
                // The calls are rendered only while the group is expanded; a collapsed panel stays
                // empty and hidden, and its id is what aria-controls on the toggle refers to.
                __builder.AddAttribute(35, "hidden", !expanded);
                if (expanded)
                {
                    foreach (var tool in row.Tools)
                    {
                        __builder.AddContent(36, EntryContent(tool));
                    }
                }

                __builder.CloseElement();
                __builder.CloseElement();
                continue;
            }

            __builder.AddContent(37, EntryContent(row.Entry));
        }
    }
}
