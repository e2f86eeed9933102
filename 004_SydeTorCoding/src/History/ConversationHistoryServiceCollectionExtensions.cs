/*
 * Registers two read-only tools, history.search and history.summary, with the capability catalog
 * when the host starts, along with their options and the work summary service. A search loads
 * every saved session, ranks them with ConversationSearch and writes one line per match. A summary
 * first turns the period phrase into a UTC span through Period, then loads only the sessions in
 * that span and groups them by project. Both answers pass through Limit, and both read the options
 * again on each call.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.History;

/// <summary>Limits of the history tools (Coding:History).</summary>
public sealed class ConversationHistoryOptions
{
    /// <summary>Most sessions a search returns.</summary>
    public int MaxResults { get; set; } = 20;

    /// <summary>Most characters of one tool answer.</summary>
    public int MaxCharacters { get; set; } = 40_000;
}

/// <summary>Registers history.search and history.summary over the saved sessions of every repository.</summary>
public static class ConversationHistoryServiceCollectionExtensions
{
    /// <summary>Adds the history options (<paramref name="configure"/>), the two tools, registered when the host starts, and the work summaries.</summary>
    public static IServiceCollection AddSydeTorConversationHistory(
        this IServiceCollection services, Action<ConversationHistoryOptions>? configure = null)
    {
        // A null configure becomes a no-op, so the defaults of 20 results and 40,000 characters
        // stay in force.
        services.AddOptions<ConversationHistoryOptions>().Configure(configure ?? (_ => { }));
        // The tools exist in the catalog only after the host has started and StartAsync has run.
        services.AddHostedService<ConversationHistoryTools>();
        // TryAdd leaves an earlier WorkSummaryService registration in place.
        services.TryAddSingleton<WorkSummaryService>();
        return services;
    }
}

/// <summary>history.search input: words or "a phrase", and whether replies are searched too.</summary>
public sealed record HistorySearchInput(string Query, bool IncludeResponses = false, string? Project = null);

/// <summary>history.summary input: the period in the person's words ("past week", "yesterday", "last 3 days"), and whether every turn is listed.</summary>
public sealed record HistorySummaryInput(string? Period = null, bool Digest = false);

/// <summary>The history tools: search and period summaries of the person's saved sessions.</summary>
public sealed partial class ConversationHistoryTools(
    ICapabilityCatalog catalog,
    IConversationHistorySource source,
    IOptions<ConversationHistoryOptions> options) : IHostedService, IRuntimeCapabilityRegistration
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        catalog.Register(ToolDescriptor.Create<HistorySearchInput, string>(
            "history.search", "history", "Find earlier conversations by a word, phrase or topic (include_responses searches replies too).",
            ToolCostClass.CheapRead, ToolSideEffect.ReadOnly, SearchAsync));
        catalog.Register(ToolDescriptor.Create<HistorySummaryInput, string>(
            "history.summary", "history", "Summarize the person's work over a period such as \"past week\"; digest=true lists every request and reply.",
            ToolCostClass.CheapRead, ToolSideEffect.ReadOnly, SummaryAsync));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task<string> SearchAsync(HistorySearchInput input, CancellationToken ct)
    {
        // Everything covers the sessions of every repository; the optional Project narrows the
        // search inside ConversationSearch, and MaxResults caps how many matches come back.
        var sessions = await source.LoadAsync(HistoryScope.Everything, ct).ConfigureAwait(false);
        var results = ConversationSearch.Search(sessions,
            new HistorySearchOptions(input.Query) { IncludeResponses = input.IncludeResponses, Project = input.Project },
            options.Value.MaxResults);
        // No match gives a sentence naming the query rather than an empty answer.
        if (results.Count == 0) return $"No saved conversation matches \"{input.Query}\".";
        var text = new StringBuilder();
        foreach (var result in results)
            text.AppendLine($"- {result.Session.Title} ({result.Session.Project}, {result.Session.LastActivityUtc:yyyy-MM-dd}, session {result.Session.Id}): {result.Preview}");
        return Limit(text.ToString());
    }

    private async Task<string> SummaryAsync(HistorySummaryInput input, CancellationToken ct)
    {
        var (from, to, label) = Period(input.Period, DateTime.UtcNow);
        // Sessions are sorted oldest first before grouping. GroupBy keeps the order in which keys
        // first appear, so projects are listed by their earliest session in the span.
        var sessions = (await source.LoadAsync(new HistoryScope { FromUtc = from, ToUtc = to }, ct).ConfigureAwait(false))
            .OrderBy(s => s.CreatedUtc).ToList();
        if (sessions.Count == 0) return $"No saved conversations {label}.";
        var text = new StringBuilder($"{sessions.Count} conversations {label}, {sessions.Sum(s => s.Turns.Count)} requests:").AppendLine();
        foreach (var project in sessions.GroupBy(s => s.Project))
        {
            text.AppendLine($"{project.Key}:");
            foreach (var session in project)
            {
                text.AppendLine($"- {session.Title} ({session.CreatedUtc:yyyy-MM-dd}, {session.Turns.Count} requests)");
                // Without digest, a session lists at most its first three turns that are not
                // continuations, and no replies. With digest, it lists every turn, including
                // continuations, and each reply that exists.
                foreach (var turn in input.Digest ? session.Turns : session.Turns.Where(t => !t.IsContinuation).Take(3))
                {
                    text.AppendLine($"  - asked: {turn.UserText}");
                    if (input.Digest && turn.AssistantText is { } reply) text.AppendLine($"    replied: {reply}");
                }
            }
        }
        return Limit(text.ToString());
    }

    /// <summary>
    /// The cut keeps the first MaxCharacters characters and then appends the note, so a cut answer
    /// runs slightly past the limit.
    /// </summary>
    private string Limit(string text) =>
        text.Length <= options.Value.MaxCharacters ? text : text[..options.Value.MaxCharacters] + "\n(cut at the answer limit)";

    /// <summary>The span a period in words names, ending now; an unknown period is the past week.</summary>
    internal static (DateTime From, DateTime To, string Label) Period(string? period, DateTime now)
    {
        // A null or blank period matches none of the cases below, so it falls through to the past
        // week.
        var text = (period ?? "").Trim().ToLowerInvariant();
        var today = now.Date;
        if (text is "today") return (today, now, "today");
        if (text is "yesterday") return (today.AddDays(-1), today, "yesterday");
        // Weeks start on Monday. For a Sunday, DayOfWeek is 0 and (0+6)%7 gives 6 days back; for a
        // Wednesday, 3 gives 2 days back.
        if (text is "this week") return (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), now, "this week");
        if (text is "this month") return (new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc), now, "this month");
        var match = Span().Match(text);
        if (match.Success)
        {
            // With no number, as in "last week", the count is 1. For "past 3 days" the count is 3,
            // so the span starts three days before now, not at midnight.
            var count = match.Groups["n"].Success ? int.Parse(match.Groups["n"].Value) : 1;
            // The regex allows only four units, so the default arm is "year".
            var from = match.Groups["unit"].Value switch
            {
                "day" => now.AddDays(-count),
                "week" => now.AddDays(-7 * count),
                "month" => now.AddMonths(-count),
                _ => now.AddYears(-count),
            };
            // The label echoes the normalized phrase, for example "in the past 3 days".
            return (from, now, "in the " + text);
        }
        return (now.AddDays(-7), now, "in the past week");
    }

    /// <summary>
    /// The pattern is anchored at both ends and runs on trimmed lowercase text. The trailing s is
    /// optional, so "last month" and "previous 2 months" both match.
    /// </summary>
    [GeneratedRegex(@"^(?:past|last|previous)\s+(?:(?<n>\d+)\s+)?(?<unit>day|week|month|year)s?$")]
    private static partial Regex Span();
}
