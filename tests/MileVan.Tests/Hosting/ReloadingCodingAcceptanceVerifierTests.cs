/*
 * Checks that the acceptance verifier picks up an edited settings file on its next call. It also
 * checks that a JUnit report with failures fails the gate although its command exits 0. Commands
 * run through the shell tool, sandboxed to the temporary root, and the report path replaces the
 * {reportPath} argument.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using SydeTor.Missions;

namespace MileVan.Tests.Hosting;

public sealed class ReloadingCodingAcceptanceVerifierTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("acceptance-report-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task A_test_report_with_failures_fails_the_gate_even_when_the_command_exits_zero()
    {
        // The command runs through /bin/sh, so the test returns early on Windows.
        if (OperatingSystem.IsWindows())
            return;
        var settings = Path.Combine(_root, "settings.json");
        // reloadOnChange is false, so the second result depends on the verifier rereading the file
        // itself.
        var configuration = new ConfigurationBuilder().AddJsonFile(settings, optional: true, reloadOnChange: false).Build();
        var paths = new MileVanDataPaths(Path.Combine(_root, "data"));
        var verifier = new ReloadingCodingAcceptanceVerifier(
            new ShellExecTool(new SandboxPathResolver(_root), new ServiceCollection().BuildServiceProvider()), configuration, paths);
        var context = new CodingAcceptanceContext
        {
            ConversationId = "conv-1",
            Workspace = new CodingWorkspace { RepositoryRoot = _root },
        };
        // The settings file does not exist yet, and optional: true lets the configuration build
        // anyway. With no commands configured, the result is Unverified.
        Assert.Equal(CodingAcceptanceStatus.Unverified, (await verifier.VerifyAsync(context)).Status);

        // The edited settings apply on the next verification without a restart.
        await File.WriteAllTextAsync(settings, """
            { "Coding": { "Acceptance": { "Commands": [ { "Name": "tests", "FileName": "/bin/sh", "ReportKind": "JUnit",
              "Arguments": [ "-c", "echo '<testsuite tests=\"2\" failures=\"1\"><testcase name=\"a\"/></testsuite>' > \"$0\"", "{reportPath}" ] } ] } } }
            """);
        var result = await verifier.VerifyAsync(context);

        Assert.Equal(CodingAcceptanceStatus.Failed, result.Status);
        var check = Assert.Single(result.Checks);
        // echo succeeds, so the exit code is 0 and the Failed status comes only from the report's
        // one failure.
        Assert.Equal(0, check.ExitCode);
        Assert.Equal(CodingTestRunStatus.TestFailures, check.TestEvidence!.Status);
        Assert.Equal(new CodingTestCounts(2, 2, 1, 1, 0, 0), check.TestEvidence.Counts);
    }
}
