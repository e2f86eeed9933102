/*
 * Labels a saved tool receipt as a failed outcome only when it holds the CRM SQL tool's fixed
 * rate-limit rejection, and re-runs nothing. InspectAsync checks for cancellation and then calls
 * Inspect directly. Inspect filters on receipt metadata and parses the stored input and result
 * JSON. It then checks that the named server is configured at the expected endpoint and matches
 * the single text block against the fixed message. Any mismatch or malformed JSON returns null,
 * which gives no verdict.
 */
using MileVan.Hosting.Mcp;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MileVan.Hosting.Goals;

/// <summary>Recognizes the small fixed rejection emitted by the configured CRM SQL tool.</summary>
public sealed class CrmRateLimitOutcomeInspector : ICodingGoalOutcomeInspector
{
    /// <summary>
    /// Matches the whole string. Each limit is a positive integer of one to nine digits with no
    /// leading zero, as in "limited to 5 calls every 60 seconds per person." NonBacktracking keeps
    /// matching time linear.
    /// </summary>
    private static readonly Regex BudgetRejection = new(
        "\\Acrm\\.execute_sql is limited to [1-9][0-9]{0,8} calls every [1-9][0-9]{0,8} seconds per person\\. " +
        "Wait a moment, then try again\\.\\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private readonly MileVanDataPaths _paths;

    public CrmRateLimitOutcomeInspector(MileVanDataPaths paths) => _paths = paths;

    public string Identity => "milevan.crm.sql-budget-rejection/v1";

    public Task<CodingGoalOutcomeInspection?> InspectAsync(
        ContinualObjectiveSnapshot goal, ContinualToolReceipt target, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Inspect(goal, target));
    }

    private CodingGoalOutcomeInspection? Inspect(ContinualObjectiveSnapshot goal, ContinualToolReceipt target)
    {
        // The receipt must belong to this goal and be a dispatched external action. It must have
        // completed at the transport level but be flagged as an error, with both its input and its
        // result saved.
        if (target.ObjectiveId != goal.Id || target.ToolName != "codex.mcp_tool" ||
            target.State != ContinualToolReceiptState.Succeeded || !target.WasDispatched || !target.IsError ||
            target.CompletedAtUtc is null || target.SideEffect != ContinualSideEffectClass.ExternalAction ||
            target.InputJson is null || target.Result is null) return null;
        try
        {
            using var input = JsonDocument.Parse(target.InputJson);
            using var result = JsonDocument.Parse(target.Result);
            if (input.RootElement.GetProperty("tool").GetString() != "crm.execute_sql") return null;
            var server = input.RootElement.GetProperty("server").GetString()!;
            // The servers file is read again on each inspection. Uri equality ignores user info
            // and fragments, so those two are checked separately.
            if (!new ExternalMcpServersFile(_paths).Read().Servers.Any(connection =>
                    connection.Name == server && Uri.TryCreate(connection.Url, UriKind.Absolute, out var url) &&
                    url == new Uri("https://crm.lanverel.example/mcp") &&
                    string.IsNullOrEmpty(url.UserInfo) && string.IsNullOrEmpty(url.Fragment)))
                return null;
            var content = result.RootElement.GetProperty("content");
            // Needs exactly one text item. structuredContent and _meta must both be present and
            // null.
            if (content.GetArrayLength() != 1 || content[0].GetProperty("type").GetString() != "text" ||
                content[0].GetProperty("text").GetString() is not { } text || !BudgetRejection.IsMatch(text) ||
                result.RootElement.GetProperty("structuredContent").ValueKind != JsonValueKind.Null ||
                result.RootElement.GetProperty("_meta").ValueKind != JsonValueKind.Null) return null;
            return new CodingGoalOutcomeInspection(
                ContinualReceiptResolutionOutcome.Failed,
                "The configured Lanverel CRM returned its SQL rate-limit rejection. The CRM checks this budget before invoking the query. " +
                "The saved receipt was inspected without replaying the query.");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // A missing property raises KeyNotFoundException, and a value of the wrong JSON kind
            // raises InvalidOperationException. Both mean the receipt is not this rejection.
            return null;
        }
    }
}
