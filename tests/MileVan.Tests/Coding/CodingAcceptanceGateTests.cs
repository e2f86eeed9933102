/*
 * Checks the acceptance gate that runs shell commands in a temp repository root to decide whether
 * a turn passed. Commands come from options or from the workspace's own checks. The gate runs them
 * through the shell tool and judges exit code and required output. With no commands the result is
 * Unverified with no checks, not Passed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using SydeTor.Missions;

namespace MileVan.Tests.Coding;

public sealed class CodingAcceptanceGateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("acceptance-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Configured commands go into options. The shell tool is rooted at the temp directory through
    /// the sandbox resolver and gets an empty service provider.
    /// </summary>
    private CodingCommandAcceptanceVerifier Gate(params CodingAcceptanceCommand[] configured)
    {
        var services = new ServiceCollection().BuildServiceProvider();
        var shell = new ShellExecTool(new SandboxPathResolver(_root), services);
        return new CodingCommandAcceptanceVerifier(shell,
            Options.Create(new CodingOptions { Acceptance = new CodingAcceptanceOptions { Commands = [.. configured] } }));
    }

    /// <summary>
    /// The workspace's acceptance checks are the second source of commands, carried by the context.
    /// </summary>
    private CodingAcceptanceContext Context(params CodingAcceptanceCommand[] own) => new()
    {
        ConversationId = "conv-1",
        Workspace = new CodingWorkspace { RepositoryRoot = _root, AcceptanceChecks = own },
    };

    /// <summary>
    /// Wraps a script in /bin/sh -c. When required is given, that text must appear in the command's
    /// output.
    /// </summary>
    private static CodingAcceptanceCommand Sh(string name, string script, string? required = null) => new()
    {
        Name = name, FileName = "/bin/sh", Arguments = ["-c", script], RequiredOutput = required,
    };

    [Fact]
    public async Task A_turn_passes_only_when_every_command_exits_as_expected_with_its_required_output()
    {
        // The commands need /bin/sh, so the test returns early on Windows.
        if (OperatingSystem.IsWindows())
            return;
        var passed = await Gate(Sh("build", "echo build ok", "ok")).VerifyAsync(Context());
        Assert.Equal(CodingAcceptanceStatus.Passed, passed.Status);

        // No commands are configured and two come from the workspace. The second exits 3, and its
        // output is kept as the check's evidence.
        var failed = await Gate().VerifyAsync(Context(Sh("build", "echo fine"), Sh("tests", "echo 2 failed; exit 3")));
        Assert.Equal(CodingAcceptanceStatus.Failed, failed.Status);
        var tests = failed.Checks.Single(c => !c.Passed);
        Assert.Equal(("tests", 3), (tests.Name, tests.ExitCode));
        Assert.Contains("2 failed", tests.Evidence);

        // Exit 0 alone is not enough: output lacking the required text fails the gate.
        var missing = await Gate(Sh("build", "echo nothing", "BUILD SUCCEEDED")).VerifyAsync(Context());
        Assert.Equal(CodingAcceptanceStatus.Failed, missing.Status);
    }

    [Fact]
    public async Task Without_checks_the_gate_claims_nothing()
    {
        var result = await Gate().VerifyAsync(Context());
        Assert.Equal(CodingAcceptanceStatus.Unverified, result.Status);
        Assert.Empty(result.Checks);
    }
}
