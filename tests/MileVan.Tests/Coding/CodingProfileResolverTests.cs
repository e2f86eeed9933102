/*
 * Checks how the profile resolver picks tools from a capability catalog. Configured deny patterns
 * drop matching read-only tools, and the system prompt names the profile and lists the patterns.
 * An enabled-tools list narrows the catalog ignoring case. A policy entered for a conversation
 * replaces the configured deny list while active. A fresh three-tool echo catalog is built for
 * each test.
 */
using Microsoft.Extensions.Options;
using SydeTor.Agent.Catalog;
using SydeTor.Coding;
using SydeTor.Coding.Permissions;

namespace MileVan.Tests.Coding;

public sealed class CodingProfileResolverTests
{
    internal sealed record Echo(string Text);

    /// <summary>
    /// Each tool returns its id plus the input text, so a result shows which tool ran.
    /// </summary>
    internal static ToolDescriptor Tool(string id, ToolSideEffect effect) => ToolDescriptor.Create<Echo, string>(
        id, "test", "Echoes " + id, ToolCostClass.Free, effect, (input, _) => Task.FromResult(id + ":" + input.Text));

    private static CapabilityCatalog Catalog()
    {
        var catalog = new CapabilityCatalog();
        catalog.Register(Tool("code.grep", ToolSideEffect.ReadOnly));
        catalog.Register(Tool("code.edit_file", ToolSideEffect.LocalWrite));
        catalog.Register(Tool("git.log", ToolSideEffect.ReadOnly));
        return catalog;
    }

    [Fact]
    public async Task Deny_rules_drop_matching_read_only_tools_and_tell_the_model()
    {
        var options = new CodingOptions { ProfileName = "Coder", Permissions = new CodingPermissionRules { Deny = ["code.*"] } };
        var resolver = new CodingProfileResolver(Catalog(), Options.Create(options));

        var resolved = await resolver.ResolveAsync("conv-1");

        // Traced: code.grep matches code.* and is read-only, so it is dropped. code.edit_file
        // matches but is a local write, so it stays. git.log matches nothing.
        Assert.Equal(["code.edit_file", "git.log"], resolved.Tools.Select(t => t.ToolId));
        // The prompt names the setting key and the denied patterns, so the model knows why tools
        // are missing.
        Assert.Contains("Coding:Permissions:Deny): code.*", resolved.Profile.SystemPrompt);
        Assert.StartsWith("You are Coder", resolved.Profile.SystemPrompt);
    }

    [Fact]
    public async Task Enabled_tools_narrow_the_catalog_and_a_turns_own_policy_replaces_the_configured_deny()
    {
        var options = new CodingOptions
        {
            EnabledToolIds = ["CODE.GREP", "git.log"],
            Permissions = new CodingPermissionRules { Deny = ["git.log"] },
        };
        var active = new ActiveCodingPermissions();
        var resolver = new CodingProfileResolver(Catalog(), Options.Create(options), active);

        // "CODE.GREP" still enables code.grep. git.log is enabled but denied by the configured
        // list, leaving only code.grep.
        Assert.Equal(["code.grep"], (await resolver.ResolveAsync("conv-1")).Tools.Select(t => t.ToolId));

        // An Ask policy with empty rules, entered for conv-1, replaces the configured deny, so
        // git.log returns. The disposal ends that policy.
        using (active.Enter("conv-1", CodingPermissionPolicy.From(CodingPermissionMode.Ask, new CodingPermissionRules())))
            Assert.Equal(["code.grep", "git.log"], (await resolver.ResolveAsync("conv-1")).Tools.Select(t => t.ToolId));
    }

    [Fact]
    public void Patterns_and_modes_follow_the_settings_vocabulary()
    {
        Assert.True(CodingPermissionPolicy.Matches("git.*", "git.commit"));
        Assert.True(CodingPermissionPolicy.Matches("*edit*", "code.edit_file"));
        Assert.False(CodingPermissionPolicy.Matches("git.*", "code.grep"));
        // A blank pattern matches nothing.
        Assert.False(CodingPermissionPolicy.Matches(" ", "code.grep"));

        // Parsing trims and ignores case, and Name gives the lower-case hyphenated form.
        Assert.True(CodingPermissionPolicy.TryParse(" Ask-Risky ", out var mode));
        Assert.Equal("ask-risky", CodingPermissionPolicy.Name(mode));
        Assert.False(CodingPermissionPolicy.TryParse("yolo", out _));
        // Of Ask and Shared, Ask is the stricter.
        Assert.Equal(CodingPermissionMode.Ask, CodingPermissionPolicy.Stricter(CodingPermissionMode.Ask, CodingPermissionMode.Shared));
    }
}
