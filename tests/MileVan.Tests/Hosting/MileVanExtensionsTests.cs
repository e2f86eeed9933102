using MileVan.Hosting.Extensions;
using SydeTor.Coding.Extensions;

namespace MileVan.Tests.Hosting;

public sealed class MileVanExtensionsTests
{
    [Fact]
    public async Task The_inventory_shows_commands_skills_and_hooks_by_source_and_commands_expand()
    {
        using var profile = new TempProfile();
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        Directory.CreateDirectory(Path.Combine(repo, ".milevan", "commands", "git"));
        File.WriteAllText(Path.Combine(repo, ".milevan", "commands", "git", "fixup.md"), "---\ndescription: Fix the last commit\n---\nAmend the last commit with $ARGUMENTS.");
        File.WriteAllText(Path.Combine(repo, ".milevan", "commands", "help.md"), "Shadowed by the built-in /help.");
        File.WriteAllText(Path.Combine(repo, ".milevan", "hooks.json"), """{ "hooks": { "Stop": [ { "command": "make lint" } ] } }""");
        Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "skills", "release"));
        File.WriteAllText(Path.Combine(profile.Paths.RootDirectory, "skills", "release", "SKILL.md"), "# Cut a release\nTag, build, publish.");
        var user = new CodingHooksOptions { StopHook = "say done" };

        var inventory = await MileVanExtensions.InventoryAsync(repo, profile.Paths, user, new FileCodingHookApprovalStore(profile.Paths), ["help"]);

        var command = Assert.Single(inventory.Commands);
        Assert.Equal(("git:fixup", "Fix the last commit", ExtensionSource.Repository), (command.Name, command.Description, command.Source));
        Assert.True(CustomCommandCatalog.TryParseInvocation("/git:fixup the typo", out var name, out var arguments));
        Assert.Equal("Amend the last commit with the typo.", CustomCommandExpander.Expand(CustomCommandCatalog.Find(inventory.Commands, name)!, arguments));
        Assert.Equal(("release", "Cut a release"), (Assert.Single(inventory.Skills).Name, inventory.Skills[0].Description));
        Assert.Equal("say done", Assert.Single(inventory.UserHooks).Command);
        Assert.True(inventory.RepositoryHooks.NeedsApproval);
        Assert.Contains("  Stop: make lint", MileVanExtensions.DescribeApprovalRequest(inventory.RepositoryHooks));
    }
}
