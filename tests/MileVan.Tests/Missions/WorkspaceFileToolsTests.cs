using SydeTor.Agent.Runtime;
using SydeTor.Missions;

namespace MileVan.Tests.Missions;

public sealed class WorkspaceFileToolsTests
{
    /// <summary>In one turn: an edit commits against what was read; a file changed after the read is not overwritten.</summary>
    [Fact]
    public async Task A_write_commits_only_against_the_content_this_turn_read()
    {
        var root = Directory.CreateTempSubdirectory("fs-tools-").FullName;
        var file = Path.Combine(root, "a.txt");
        File.WriteAllText(file, "one two");
        var tools = new WorkspaceFileTools(new SandboxPathResolver(root));
        // Tool calls in this async flow read the turn from this accessor. It is cleared in the
        // finally block.
        var turns = new AsyncLocalCurrentTurnContextAccessor { Current = new CurrentTurnContext { ConversationId = "c", WorkspaceRoot = root } };
        try
        {
            // The read records the content that later writes in this turn must match.
            await tools.ReadAsync(new("a.txt"), default);
            // Both edits land together against the content just read.
            await tools.MultiEditAsync(new("a.txt", [new("one", "1"), new("two", "2")]), default);
            Assert.Equal("1 2", File.ReadAllText(file));

            // The file changes outside the turn after its last read.
            File.WriteAllText(file, "changed by someone else");
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => tools.Descriptors.Single(t => t.ToolId == "fs.write_file")
                .Invoke(new WorkspaceFileTools.WriteInput("a.txt", "stale"), default));
            Assert.Contains("changed since it was read", refused.Message);
            // The refused write leaves the other writer's content in place.
            Assert.Equal("changed by someone else", File.ReadAllText(file));
        }
        finally
        {
            turns.Current = null;
            Directory.Delete(root, true);
        }
    }
}
