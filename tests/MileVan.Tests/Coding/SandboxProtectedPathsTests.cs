/*
 * Checks that the edit tool, given a protected folder inside the repository root, refuses to edit
 * a file there and leaves that file unchanged, while an edit elsewhere in the root still succeeds.
 */
using Microsoft.Extensions.Options;
using SydeTor.Coding;
using SydeTor.Coding.Tools;

namespace MileVan.Tests.Coding;

public sealed class SandboxProtectedPathsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("sandbox-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task The_edit_tool_refuses_a_protected_file_or_folder_inside_the_workspace()
    {
        var data = Directory.CreateDirectory(Path.Combine(_root, "app-data")).FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"), "{}");
        var tool = new EditFileTool(Options.Create(new CodingOptions { RepositoryRoot = _root }), null,
            Options.Create(new SandboxOptions { ProtectedPaths = [data] }));

        await Assert.ThrowsAsync<ArgumentException>(() => tool.EditAsync(new("app-data/settings.json", "{}", "{\"mode\":\"allow\"}"), default));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(data, "settings.json")));

        // An empty old text on a file that does not yet exist creates it with the new text, so the
        // guard does not block unprotected paths.
        await tool.EditAsync(new("notes.txt", "", "kept"), default);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(_root, "notes.txt")));
    }
}
