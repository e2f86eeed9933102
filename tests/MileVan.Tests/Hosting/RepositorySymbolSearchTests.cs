/*
 * Lists the projects in a temporary git checkout and finds a method declaration by name within one
 * project. It then follows the method's references and validates opening its location. Finally it
 * shows that navigation from an older revision is refused once a project source changes.
 */
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.RepositorySearch;

namespace MileVan.Tests.Hosting;

public sealed class RepositorySymbolSearchTests
{
    /// <summary>
    /// Validation callback that completes at once, so every guarded check passes.
    /// </summary>
    private static Task Valid(CancellationToken _) => Task.CompletedTask;

    [Fact]
    public async Task A_declaration_is_found_in_a_project_its_uses_follow_and_a_changed_source_is_refused()
    {
        using var profile = new TempProfile();
        var repo = Path.Combine(profile.Paths.RootDirectory, "repo");
        Directory.CreateDirectory(Path.Combine(repo, "app"));
        await AgentWorktrees.GitAsync(repo, CancellationToken.None, "init", "-q", "-b", "main");
        // ImplicitUsings brings in System.Collections.Generic, so List<int> in Orders.cs compiles
        // and HasCompilerErrors stays false.
        File.WriteAllText(Path.Combine(repo, "app", "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><ImplicitUsings>enable</ImplicitUsings></PropertyGroup></Project>");
        File.WriteAllText(Path.Combine(repo, "app", "Orders.cs"), "public sealed class OrderBook\n{\n    public int Count(List<int> items) => items.Count;\n}\n");
        File.WriteAllText(Path.Combine(repo, "app", "Use.cs"), "public static class Use\n{\n    public static int Run() => new OrderBook().Count([1, 2]);\n}\n");
        var search = new RepositorySymbolSearch(Path.Combine(profile.Paths.RootDirectory, "repository-file-index"));
        var workspace = new CodingWorkspace { RepositoryRoot = repo };

        var projects = await search.ListProjectsAsync(workspace, Valid, default);
        var found = await search.SearchAsync(workspace, "app/App.csproj", "count", Valid, default);
        var count = Assert.Single(found.Hits);
        // Navigation takes the revision returned by the search, which ties it to the sources as
        // they were when found.
        var uses = await search.NavigateAsync(workspace, found.Revision, count.Location, RepositorySymbolAction.References, Valid, default);

        Assert.Equal(["app/App.csproj"], projects.Paths);
        // SourceFiles is 2, counting Orders.cs and Use.cs.
        Assert.Equal((2, false, "Count", RepositorySymbolRole.Definition, "app/Orders.cs", 3), (found.SourceFiles, found.HasCompilerErrors, count.Name, count.Role, count.Location.Path, count.Location.Line));
        Assert.Equal(("app/Use.cs", 3, RepositorySymbolRole.Reference), (Assert.Single(uses.Hits).Location.Path, uses.Hits[0].Location.Line, uses.Hits[0].Role));
        Assert.EndsWith(Path.Combine("app", "Orders.cs"), await search.ValidateOpenAsync(workspace, found.Revision, count.Location, Valid, default));

        // The edit is to Use.cs, not the file holding the definition, yet navigation from the
        // saved revision still throws. So the revision covers more than the file being navigated
        // to.
        File.AppendAllText(Path.Combine(repo, "app", "Use.cs"), "// edited\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() => search.NavigateAsync(workspace, found.Revision, count.Location, RepositorySymbolAction.Definition, Valid, default));
    }
}
