/*
 * Checks how a permission policy combines a mode with allow and deny patterns. Deny wins over
 * allow, and allow lifts an ask into a run. The last two cases check side effects that their mode
 * lets run without asking.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Coding.Permissions;

namespace MileVan.Tests.Coding;

public sealed class CodingPermissionPolicyTests
{
    [Fact]
    public void Deny_rules_refuse_the_mode_asks_and_allow_rules_lift_only_an_ask()
    {
        var policy = CodingPermissionPolicy.From(CodingPermissionMode.Strict,
            new CodingPermissionRules { Allow = ["git.*", "shell.*"], Deny = ["shell.*"] });

        // shell.exec matches both lists, and deny decides.
        Assert.Equal(CodingPermissionVerdict.Deny, policy.Decide("shell.exec", ToolSideEffect.Execute).Verdict);
        // No allow pattern matches, so Strict's ask stands.
        Assert.Equal(CodingPermissionVerdict.Ask, policy.Decide("code.edit_file", ToolSideEffect.LocalWrite).Verdict);
        // git.* lifts the ask for a git write.
        Assert.True(policy.Decide("git.commit", ToolSideEffect.GitWrite).Runs);
        Assert.True(policy.Decide("code.grep", ToolSideEffect.ReadOnly).Runs);
        // Ask-risky lets a change of the agent's own state run; the mode rules are read under asks nothing.
        Assert.True(CodingPermissionPolicy.From(CodingPermissionMode.AskRisky, null).Decide("plan.update", ToolSideEffect.AgentStateChange).Runs);
        Assert.True(CodingPermissionPolicy.From(CodingPermissionMode.ReadOnly, null).Decide("shell.background.start", ToolSideEffect.ShellNetwork).Runs);
    }
}
