/*
 * Handles the Session page's transcript export, lane model loading, lane switching and usage
 * report. Workspace service calls run on the thread pool through Task.Run, inside short-lived DI
 * scopes where a scoped service is needed, and the results are written back to page fields
 * afterwards. LoadModelsAsync stamps each load with a generation number, so only the newest load
 * on a page that is still live writes its results. SelectLaneAsync starts that load, saves the
 * lane choice, and awaits the load last. Expected failures are shown as notes or as a model error
 * message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding;
using SydeTor.Coding.Prompting;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    private async Task ExportTranscriptAsync(string path)
    {
        // Null when no workspace is open or it registers no session store; the export then stops
        // with a warning.
        var store = App.Workspace?.Services.GetService<IAgentSessionStore>();
        if (store is null)
        {
            AddNote("warn", "Export is unavailable without an open workspace.");
            return;
        }

        try
        {
            var title = _session?.Title;
            var root = App.RepositoryRoot;
            // A null result means the session has no messages yet.
            var result = await Task.Run(() => WriteTranscriptExportAsync(store, title, root, path));
            AddNote("info", result is null ? "Nothing to export yet." : $"Transcript exported to {result}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            AddNote("warn", $"Could not write the export: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes this session's transcript as Markdown through <see cref="SessionTranscriptExport"/>: to <paramref name="path"/>
    /// (a relative path resolves against the session's working folder), or under the suggested file name in
    /// <paramref name="root"/> when no path is given. Null when the session has no messages yet; otherwise the file written.
    /// </summary>
    private async Task<string?> WriteTranscriptExportAsync(IAgentSessionStore store, string? title, string? root, string path)
    {
        // The scope is disposed when the export finishes, so the resolver it supplies lives only
        // for this one write.
        using var scope = App.Workspace!.Services.CreateScope();
        var resolver = scope.ServiceProvider.GetService<ICodingWorkspaceResolver>();
        return (await SessionTranscriptExport.WriteAsync(App.Sessions, store, SessionId, path, root ?? App.Paths.RootDirectory,
            async ct => resolver is null ? null : await resolver.ResolveAsync(SessionId, ct)))?.Path;
    }

    /// <summary>The lane's model catalog, read in a scope of its own so the catalog's scoped services end with the call.</summary>
    private static async Task<LlmModelCatalog> FetchModelCatalogAsync(WorkspaceHost host, CodingLane lane)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<CodingModelCatalog>().GetCatalogAsync(lane);
    }

    /// <summary>The tracked usage today (from midnight UTC) and overall.</summary>
    private static async Task<(LlmCostSummary Today, LlmCostSummary Overall)> LoadUsageSummariesAsync(ILlmUsageTracker tracker) =>
        (await tracker.GetCostSummaryAsync(startDate: DateTime.UtcNow.Date), await tracker.GetCostSummaryAsync());

    private async Task LoadModelsAsync()
    {
        // Stops when no lane has the selected name or no workspace is open.
        var lane = Lanes.FirstOrDefault(candidate => candidate.Name == _lane);
        var host = App.Workspace;
        if (lane is null || host is null) return;

        // Example: two quick lane switches give generations 1 and 2; when load 1 finishes later, 1
        // != 2, so its catalog is dropped.
        var generation = ++_modelGeneration;
        // The session's saved choice for this lane wins; otherwise the lane's default model is
        // used.
        _model = _session?.ModelChoices.GetValueOrDefault(lane.Name) ?? lane.Model;
        _models = [lane.Model];
        _modelDetails = Array.Empty<LlmCatalogModel>();
        _modelError = null;
        _modelSource = null;
        _modelsLoading = true;
        // Renders the placeholder list and loading state before the catalog fetch starts.
        StateHasChanged();

        try
        {
            var catalog = await Task.Run(() => FetchModelCatalogAsync(host, lane));
            if (!_disposed && generation == _modelGeneration)
            {
                _models = catalog.Models;
                _modelDetails = catalog.Details;
                _modelSource = catalog.Source;
            }
        }
        catch (Exception ex)
        {
            if (!_disposed && generation == _modelGeneration)
                _modelError = ex is OperationCanceledException ? "Model lookup timed out. Refresh to retry or enter a custom model ID." : ex.Message;
        }
        finally
        {
            // A stale load leaves the loading flag for the newer load to clear.
            if (!_disposed && generation == _modelGeneration)
                _modelsLoading = false;
        }
    }

    private async Task SelectLaneAsync(string name)
    {
        _lane = name;
        // Not awaited here, so the catalog fetch runs while the lane choice is saved.
        var loading = LoadModelsAsync();
        var sessionId = SessionId;
        // The name must match an entry in Lanes, otherwise First throws.
        await App.Sessions.SetUserLaneAsync(sessionId, name, _session?.ModelChoices.GetValueOrDefault(name) ?? Lanes.First(candidate => candidate.Name == name).Model);
        // Keeps the previous session if the store returns null.
        _session = await App.Sessions.GetAsync(sessionId) ?? _session;
        await loading;
    }

    private async Task ShowUsageAsync()
    {
        ConversationRunner? runner = _runner;
        // Example: 12345 reported tokens and a cost of 0.5 read as "12,345 reported tokens,
        // $0.5000 reported cost"; without a reported cost the line ends with "no cost reported".
        var sessionUsage = runner?.ReportedTokens is { } reportedTokens ? $"This session: {reportedTokens:N0} reported tokens{(runner.ReportedCostUsd is { } reportedCost ? $", ${reportedCost:0.0000} reported cost" : ", no cost reported")}." : "This session: no provider usage reported yet (subscription CLIs do not always report).";
        var tracker = App.Workspace?.Services.GetService<ILlmUsageTracker>();
        if (tracker is null)
        {
            AddNote("info", "Usage", sessionUsage);
            return;
        }

        try
        {
            // Today's summary counts from UTC midnight; both summaries are awaited one after the
            // other.
            var (today, overall) = await Task.Run(() => LoadUsageSummariesAsync(tracker));
            // Lists the five models with the highest overall cost, highest first.
            string byModel = string.Join("\n", overall.CostByModel.OrderByDescending(kv => kv.Value).Take(5)
                .Select(kv => $"{kv.Key}: ${kv.Value:0.0000}"));
            AddNote("info", "Usage", sessionUsage + $"\nTracked API usage today: {today.TotalRequests:N0} requests, {today.TotalTokens:N0} tokens, ${today.TotalCost:0.0000}." + $"\nTracked API usage overall: {overall.TotalRequests:N0} requests, {overall.TotalTokens:N0} tokens, ${overall.TotalCost:0.0000}." + ((byModel.Length != 0) ? ("\nBy model:\n" + byModel) : ""));
        }
        catch (Exception ex)
        {
            // Any failure still shows the session usage line, followed by the error.
            AddNote("warn", "Usage", sessionUsage + "\nUsage history is unavailable: " + ex.Message);
        }
    }
}
