/*
 * Checks that @-mentions in a message are expanded against the workspace. A file is attached as
 * tagged content, a folder as a listing of its entries, and a path that leaves the workspace
 * becomes a note instead of an attachment. Every mention is also recorded as a source whose key a
 * caller-supplied predicate can use to exclude it.
 */
using SydeTor.Coding.Prompting;

namespace MileVan.Tests.Coding;

public sealed class FileMentionsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mentions-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Mentioned_files_and_folders_are_attached_and_paths_outside_the_workspace_are_noted()
    {
        Directory.CreateDirectory(Path.Combine(_root, "src"));
        File.WriteAllText(Path.Combine(_root, "src", "App.cs"), "class App {}");

        // "@src/" is reported as folder "src" without the trailing slash, though the directory tag
        // keeps "src/".
        var expansion = FileMentions.Expand("Fix @src/App.cs, see @src/ and @../secret.txt", _root);

        Assert.Equal([new FileMention("src/App.cs", false), new FileMention("src", true)], expansion.Mentions);
        Assert.Contains("<file path=\"src/App.cs\">\nclass App {}\n</file>", expansion.LaneMessage);
        Assert.Contains("<directory path=\"src/\">\nApp.cs\n</directory>", expansion.LaneMessage);
        Assert.Equal(["../secret.txt is outside the workspace, so it was not attached."], expansion.Notes);
        // Sources are keyed "file:" or "folder:" plus the relative path, and the outside path has
        // a null key.
        Assert.Equal(["file:src/App.cs", "folder:src", null], expansion.Sources.Select(s => s.Key));
        // LeadingReference returns the path of a mention that opens the message.
        Assert.Equal("src/App.cs", FileMentions.LeadingReference("@src/App.cs what does it do?"));
    }

    [Fact]
    public void A_file_the_sender_excluded_is_listed_but_not_attached()
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_root, "b.txt"), "beta");

        // The predicate receives source keys. Returning false for "file:b.txt" keeps b.txt in
        // Sources marked Excluded while leaving it out of Mentions and the lane message.
        var expansion = FileMentions.Expand("Compare @a.txt and @b.txt", _root, key => key != "file:b.txt");

        Assert.Equal([new FileMention("a.txt", false)], expansion.Mentions);
        Assert.DoesNotContain("beta", expansion.LaneMessage);
        Assert.Equal(["Included", "Excluded"], expansion.Sources.Select(s => s.Decision));
    }
}
