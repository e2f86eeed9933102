/*
 * Checks that a plan.update tool call yields the trimmed content of its in_progress step as the
 * live focus, and that a different tool name given the same input yields null.
 */
using System.Text.Json.Nodes;
using SydeTor.Coding.Planning;

namespace MileVan.Tests.Coding;

public sealed class PlanFocusTests
{
    [Fact]
    public void A_plan_update_call_names_its_step_in_progress_as_the_live_focus()
    {
        var input = JsonNode.Parse("""{"steps":[{"content":"read","status":"completed"},{"content":" fix the parser ","status":"in_progress"}]}""")!.AsObject();

        Assert.Equal("fix the parser", PlanTools.FromNativeFocusCall("plan.update", input));
        Assert.Null(PlanTools.FromNativeFocusCall("plan.read", input));
    }
}
