/*
 * Tests that the CRM rate-limit inspector settles an uncertain, dispatched external call as
 * failed. It does so only when the call went to the server registered as "crm" and its text is the
 * rate-limit rejection. A temporary profile registers that HTTP MCP server. Receipts then vary
 * only the server name and the result text.
 */
using System.Text.Json;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Mcp;
using MileVan.Tests.Hosting;
using SydeTor.Agent.Continual;

namespace MileVan.Tests.Goals;

public sealed class CrmRateLimitOutcomeInspectorTests
{
    [Fact]
    public async Task Only_the_configured_crms_exact_rate_limit_rejection_settles_an_uncertain_sql_call_as_failed()
    {
        using var profile = new TempProfile();
        // Registering the server in the profile's external servers file is expected to return null
        // here.
        Assert.Null(new ExternalMcpServersFile(profile.Paths).UpsertHttp("crm", "https://crm.lanverel.example/mcp"));
        var goal = new ContinualObjectiveSnapshot
        {
            Id = Guid.NewGuid(), PartitionKey = "lanverel-code", ConversationId = "c1", IdempotencyKey = "k", ExecutorKey = "coding.goal.v1",
            ObjectiveText = "Update the CRM", Status = ContinualObjectiveStatus.NeedsInspection,
        };
        // The receipt input names the server and the SQL tool. The result mimics an MCP tool
        // result holding a single text content block.
        ContinualToolReceipt Receipt(string server, string text) => new(goal.Id, 1, 1, "call-1", "codex.mcp_tool",
            ContinualToolReceiptState.Completed, ContinualSideEffectClass.ExternalAction,
            JsonSerializer.Serialize(new { server, tool = "crm.execute_sql", arguments = new { } }),
            JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["content"] = new[] { new { type = "text", text } }, ["structuredContent"] = null, ["_meta"] = null,
            }),
            true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow) { WasDispatched = true };
        var rejection = "crm.execute_sql is limited to 30 calls every 60 seconds per person. Wait a moment, then try again.";
        var inspector = new CrmRateLimitOutcomeInspector(profile.Paths);

        var inspection = await inspector.InspectAsync(goal, Receipt("crm", rejection));
        Assert.Equal(ContinualReceiptResolutionOutcome.Failed, inspection!.Outcome);
        // The same rejection text from a server other than the registered one is left unresolved.
        Assert.Null(await inspector.InspectAsync(goal, Receipt("other", rejection)));
        // Other error text from the registered server is also left unresolved, so only the
        // rate-limit wording settles a call.
        Assert.Null(await inspector.InspectAsync(goal, Receipt("crm", "Query failed: timeout")));
    }
}
