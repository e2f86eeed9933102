using Microsoft.Extensions.Options;
using SydeTor.Missions;

namespace SydeTor.Coding.Routing;

/// <summary>
/// The acceptance gate: runs the repository's acceptance commands (the workspace's own, else the
/// configured ones) argv-only in the workspace, and passes a turn only when every command exits
/// as expected and prints what it must.
/// </summary>
public sealed class CodingCommandAcceptanceVerifier(ShellExecTool shell, IOptions<CodingOptions> options) : ICodingAcceptanceVerifier
{
    private const int EvidenceCharacters = 2_000;

    public async Task<CodingAcceptanceResult> VerifyAsync(CodingAcceptanceContext context, CancellationToken ct = default)
    {
        var commands = context.Workspace.AcceptanceChecks.Count > 0
            ? context.Workspace.AcceptanceChecks
            : options.Value.Acceptance.Commands;
        if (commands.Count == 0)
            return CodingAcceptanceResult.Unverified("No acceptance checks are configured for this repository.");

        var root = context.Workspace.FullRoot;
        var checks = new List<CodingAcceptanceCheck>();
        foreach (var command in commands)
        {
            if (command.ValidationError() is { } invalid)
            {
                checks.Add(new CodingAcceptanceCheck { Name = command.Name, Passed = false, Evidence = invalid });
                continue;
            }
            var output = await shell.RunConfiguredCommandAsync(new ShellExecTool.Input
            {
                FileName = command.FileName,
                ArgumentList = command.Arguments,
                WorkingDirectory = string.IsNullOrEmpty(command.WorkingDirectory) ? root : Path.Combine(root, command.WorkingDirectory),
                TimeoutSeconds = command.TimeoutSeconds,
            }, ct).ConfigureAwait(false);
            var text = output.Error ?? (output.Stdout + output.Stderr);
            var passed = output.Error is null && !output.TimedOut
                && output.ExitCode == command.ExpectedExitCode
                && (command.RequiredOutput is null || text.Contains(command.RequiredOutput, StringComparison.Ordinal));
            checks.Add(new CodingAcceptanceCheck
            {
                Name = command.Name,
                Passed = passed,
                ExitCode = output.Error is null && !output.TimedOut ? output.ExitCode : null,
                TimedOut = output.TimedOut,
                Evidence = text.Length <= EvidenceCharacters ? text : text[^EvidenceCharacters..],
            });
        }

        var failed = checks.Where(c => !c.Passed).ToList();
        return failed.Count == 0
            ? new CodingAcceptanceResult(CodingAcceptanceStatus.Passed, $"All {checks.Count} acceptance checks passed.", checks)
            : new CodingAcceptanceResult(CodingAcceptanceStatus.Failed,
                $"{checks.Count - failed.Count} of {checks.Count} acceptance checks passed; failed: {string.Join(", ", failed.Select(c => c.Name))}.",
                checks);
    }
}
