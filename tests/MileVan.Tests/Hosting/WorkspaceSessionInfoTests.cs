/*
 * Checks that a task descriptor's version follows only its saved members: changing the event log
 * path leaves the version equal, while changing the title alters it.
 */
using MileVan.Hosting;

namespace MileVan.Tests.Hosting;

public sealed class WorkspaceSessionInfoTests
{
    [Fact]
    public void The_descriptor_version_changes_with_a_saved_member_only()
    {
        var task = new WorkspaceSessionInfo("t1", "Fix the build", "/repo", DateTime.UnixEpoch, DateTime.UnixEpoch) { HasModelBudgetAccount = true };

        Assert.Equal(task.DescriptorVersion, (task with { EventLogPath = "/elsewhere" }).DescriptorVersion);
        Assert.NotEqual(task.DescriptorVersion, (task with { Title = "Fix the tests" }).DescriptorVersion);
    }
}
