/*
 * Checks how repository rules from .milevan/settings.json merge with the user's own rules.
 * Repository deny rules apply straight away. Its allow rules join only after the file's content
 * hash is approved in a store under a separate profile directory. The test writes the settings,
 * then merges and inspects them. It approves the reported Sha256 and merges again.
 */
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using MileVan.Hosting.Extensions;
using SydeTor.Coding.Permissions;

namespace MileVan.Tests.Hosting;

public sealed class MileVanPermissionsTests : IDisposable
{
    /// <summary>
    /// A new GUID-named folder for each test instance. Dispose deletes it recursively, so every
    /// file a test writes must be under it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "milevan-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Repository_deny_rules_always_apply_and_its_allow_rules_only_once_that_content_is_approved()
    {
        var repository = Path.Combine(_root, "repo");
        Directory.CreateDirectory(Path.Combine(repository, ".milevan"));
        await File.WriteAllTextAsync(Path.Combine(repository, ".milevan", "settings.json"),
            """{"permissions":{"allow":["Bash(npm test)"],"deny":["Bash(rm *)"]}}""");
        var approvals = new FileCodingRepositorySettingsApprovalStore(new MileVanDataPaths(Path.Combine(_root, "profile")));
        using var services = new ServiceCollection().AddSingleton<ICodingRepositorySettingsApprovalStore>(approvals).BuildServiceProvider();
        var user = new CodingPermissionRules { Allow = ["Read"] };

        // Before approval, the merge keeps only the user's allow rule but already includes the
        // repository's deny rule.
        var before = await MileVanPermissions.MergedRulesAsync(services, user, repository);
        var inspection = await MileVanPermissions.InspectRepositoryAsync(services, repository);
        Assert.Equal(["Read"], before.Allow);
        Assert.Equal(["Bash(rm *)"], before.Deny);
        Assert.True(inspection.NeedsApproval);
        // The approval request text is expected to list the repository allow rule that is waiting
        // for approval.
        Assert.Contains("Bash(npm test)", MileVanPermissions.DescribeApprovalRequest(inspection));

        // Approval uses the hash that the inspection reported. After it, the repository allow rule
        // is expected to follow the user's Read rule.
        await approvals.ApproveAsync(repository, inspection.Sha256!);
        var after = await MileVanPermissions.MergedRulesAsync(services, user, repository);
        Assert.Equal(["Read", "Bash(npm test)"], after.Allow);
    }
}
