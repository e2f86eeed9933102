/*
 * Exercises project command discovery over a temporary root. A subfolder's project files become
 * command candidates, and a project file that cannot be read is reported as an issue instead. A
 * candidate is checked again against the files on disk before use. The test discovers once,
 * rechecks the unchanged candidate, then rewrites the test project and expects the recheck to
 * throw.
 */
using SydeTor.Coding.Commands;

namespace MileVan.Tests.Coding;

public sealed class ProjectCommandDiscoveryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("discovery-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Project_files_give_reviewable_commands_and_a_changed_file_is_refused()
    {
        var app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        File.WriteAllText(Path.Combine(app, "App.Tests.csproj"),
            "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><IsTestProject>true</IsTestProject></PropertyGroup></Project>");
        // Of the three scripts, only build and start come back as npm candidates, as the assertion
        // below shows.
        File.WriteAllText(Path.Combine(app, "package.json"), "{\"scripts\":{\"build\":\"tsc\",\"lint\":\"x\",\"start\":\"node .\"}}");
        // The XML is cut off, so this file becomes the single issue, with a root-relative path
        // written with forward slashes.
        File.WriteAllText(Path.Combine(app, "bad.csproj"), "<Project");
        var discovery = new ProjectCommandDiscovery();

        var result = await discovery.DiscoverAsync(_root, "app");

        Assert.Equal("app", result.RelativeDirectory);
        var test = Assert.Single(result.Candidates, c => c.Purpose == ProjectCommandPurpose.Test);
        Assert.Equal(ProjectCommandExpectedEvidence.Trx, test.ExpectedEvidence);
        Assert.Contains("trx;LogFileName={reportPath}", test.Arguments);
        Assert.Equal(["build", "start"], result.Candidates.Where(c => c.Executable == "npm").Select(c => c.DisplayName));
        Assert.Equal("app/bad.csproj", Assert.Single(result.Issues).SourcePath);
        // Rechecking against unchanged files returns a candidate with the same fingerprint.
        Assert.Equal(test.MetadataFingerprint, (await discovery.RequireCurrentCandidateAsync(_root, test)).MetadataFingerprint);

        // The test project is rewritten without IsTestProject, so the stored candidate's
        // fingerprint no longer matches the file and the recheck throws.
        File.WriteAllText(Path.Combine(app, "App.Tests.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\" />");
        await Assert.ThrowsAsync<InvalidOperationException>(() => discovery.RequireCurrentCandidateAsync(_root, test));
        // A relative directory that climbs above the root is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => discovery.DiscoverAsync(_root, ".."));
    }
}
