using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    #region Session Change

    /// <summary>
    /// Prefers the model this session saved for the lane and falls back to the lane's default;
    /// First throws if no lane has this name.
    /// </summary>
    private async Task SelectLane(string name, long? revision)
    {
        string? model = null;
        _session?.ModelChoices.TryGetValue(name, out model);
        model ??= Lanes.First(l => l.Name == name).Model;
        // Persist first: if the revision is busy the choice is refused and the shown lane and model
        // stay as they were; otherwise the list loads for the lane from the session as saved.
        if (!await SaveStartingChoiceAsync(SessionId, name, model, revision)) return;
        _session = await App.Sessions.GetAsync(SessionId) ?? _session;
        _lane = name;
        await LoadModelsAsync();
    }

    /// <summary>
    /// Saves the route and model a task starts its next turn with. A choice made against an older starting-preference
    /// revision than the stored one is refused with a note (the route changed since it was shown); false then, and when
    /// the task no longer exists.
    /// </summary>
    private async Task<bool> SaveStartingChoiceAsync(string sessionId, string lane, string model, long? observedRevision)
    {
        var stored = await App.Sessions.GetAsync(sessionId);
        if (stored is null) return false;
        if (observedRevision is { } seen && seen != stored.StartingPreferenceRevision)
        {
            AddNote("warn", "The task's starting route changed since it was shown. Review it and choose again.");
            return false;
        }
        await App.Sessions.SetUserLaneAsync(sessionId, lane, model);
        return true;
    }

    /// <summary>The route picker's provider change, against the starting-preference revision it was shown with.</summary>
    private Task OnLaneChanged(ChangeEventArgs e, long revision)
        => e.Value?.ToString() is { Length: > 0 } name ? SelectLane(name, revision) : Task.CompletedTask;

    /// <summary>The route picker's model change: saved for the lane unless the revision moved, then shown.</summary>
    private async Task SaveModelAsync(string lane, string model, long revision)
    {
        if (!await SaveStartingChoiceAsync(SessionId, lane, model, revision)) return;
        if (string.Equals(lane, _lane, StringComparison.OrdinalIgnoreCase)) _model = model;
        _session = await App.Sessions.GetAsync(SessionId) ?? _session;
    }

    /// <summary>Shows this session's reported usage and the tracked API
    /// usage as a note.</summary>
    private async Task ShowSessionUsageAsync()
    {
        var liveTokens = _runner?.ReportedTokens;
        var runTotal = liveTokens is long reported
            ? $"This session: {reported:N0} reported tokens{(_runner?.ReportedCostUsd is decimal reportedCost ? $", ${reportedCost:0.0000} reported cost" : ", no cost reported")}."
            : "This session: no provider usage reported yet (subscription CLIs do not always report).";
        // Without a workspace or tracker, the note holds only the session line.
        var tracker = App.Workspace?.Services.GetService<ILlmUsageTracker>();
        if (tracker is null)
        {
            AddNote("info", "Usage", runTotal);
            return;
        }
        try
        {
            // Keep the usage reads off the render thread.
            var (today, overall) = await Task.Run(() =>
                (tracker.Summarize(TimeRange.Today()),
                    tracker.Summarize(new TimeRange(null, null))));
            // Top five by cost, highest first; with no models the string is empty and the "By
            // model" block is left out.
            var byModel = string.Join("\n", overall.CostByModel
                .OrderByDescending(kv => kv.Value).Take(5)
                .Select(kv => $"{kv.Key}: ${kv.Value:0.0000}"));
            AddNote("info", "Usage", $"""
                {runTotal}
                Tracked API usage today: {today.TotalRequests:N0} requests, {today.TotalTokens:N0} tokens, ${today.TotalCost:0.0000}.
                Tracked API usage overall: {overall.TotalRequests:N0} requests, {overall.TotalTokens:N0} tokens, ${overall.TotalCost:0.0000}.{(byModel.Length == 0 ? "" : $"\nBy model:\n{byModel}")}
                """);
        }
        catch (Exception ex)
        {
            // Keeps the session figures even when the tracked history cannot be read.
            AddNote("warn", "Usage", $"{runTotal}\nUsage history is unavailable: {ex.Message}");
        }
    }

    #endregion
}
