using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Coding.Agents;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>Recognises the moments of a session that are worth a self-improvement diagnostic.</summary>
public static class SelfImprovementCapture
{
    /// <summary>
    /// The reason the model gave when it declined the request through <c>harness.decline</c>;
    /// null for any other tool or a call without a reason.
    /// </summary>
    public static string? DeclineReason(string toolName, JsonObject? input)
    {
        if (!string.Equals(toolName, "harness.decline", StringComparison.Ordinal) || input is null)
            return null;
        var reason = input.FirstOrDefault(p => string.Equals(p.Key, "reason", StringComparison.OrdinalIgnoreCase)).Value;
        return reason is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;
    }

    /// <summary>
    /// A command that no built-in or custom command handles, filed in the background as a feature request (its
    /// name only, never the rest of the line) while self-improvement is on; a repeat counts on the same item.
    /// </summary>
    public static void UnknownCommand(SelfImprovementReporter? reporter, string text, IEnumerable<string> builtIns, string? conversationId)
    {
        var name = text.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.TrimStart('/').ToLowerInvariant();
        if (reporter is null || !reporter.Options.Enabled || string.IsNullOrEmpty(name)) return;
        var known = string.Join(" ", builtIns.Select(c => "/" + c.TrimStart('/')).Order(StringComparer.Ordinal));
        reporter.Report(new SelfImprovementReport(SelfImprovementKind.FeatureRequest, $"Unknown command /{name}",
            $"A person typed the command /{name}, which no command handles. The commands offered were: {known}.",
            "unknown-command:" + name, "unknown-command", conversationId));
    }

    /// <summary>
    /// An exception that nothing caught (an unobserved task or the app domain's last resort), filed as a defect
    /// while self-improvement is on: its type and the first frames of its stack, never its message, which may
    /// hold the person's data; repeats of the same failure count on one item.
    /// </summary>
    public static void Unhandled(SelfImprovementReporter? reporter, Exception? exception, string context)
    {
        if (reporter is null || !reporter.Options.Enabled || exception is null) return;
        var failure = exception is AggregateException { InnerExceptions.Count: 1 } single ? single.InnerExceptions[0] : exception;
        var type = failure.GetType().FullName ?? failure.GetType().Name;
        var frames = (failure.StackTrace ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(8).ToArray();
        reporter.Report(new SelfImprovementReport(SelfImprovementKind.Defect, $"Unhandled {failure.GetType().Name}",
            $"{context} {type}" + (frames.Length > 0 ? "\n" + string.Join("\n", frames) : ""),
            "unhandled:" + type + ":" + frames.FirstOrDefault(), "unhandled-exception", null));
    }

    /// <summary>
    /// An agent whose hand-off blocked, filed in the background as a defect (its reason and what needs attention)
    /// while self-improvement is on; a repeat of the same reason counts on the same item.
    /// </summary>
    public static Task HandoffBlockedAsync(IServiceProvider services, AgentRecord record)
    {
        var reporter = services.GetService<SelfImprovementReporter>();
        if (reporter is null || !reporter.Options.Enabled || record.Handoff is not { State: AgentHandoffState.Blocked } handoff)
            return Task.CompletedTask;
        var reason = string.IsNullOrWhiteSpace(handoff.Reason) ? "no reason given" : handoff.Reason.Trim();
        reporter.Report(new SelfImprovementReport(SelfImprovementKind.Defect, "An agent's hand-off blocked",
            $"The hand-off of agent \"{record.Title}\" blocked after {handoff.Attempts} attempt(s): {reason}."
                + (string.IsNullOrWhiteSpace(handoff.Attention) ? "" : " Needs attention: " + handoff.Attention.Trim()),
            "handoff-blocked:" + reason, "agent-handoff", record.RootId));
        return Task.CompletedTask;
    }
}
