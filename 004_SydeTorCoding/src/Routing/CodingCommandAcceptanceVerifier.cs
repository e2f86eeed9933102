/*
 * Runs each acceptance command in turn through the shell tool and folds the outcomes into one
 * verdict. Commands come from the workspace, else from the options; a command that fails
 * validation becomes a failed check without running. When a command has a report kind and a
 * scratch directory is set, a fresh report path fills the marker in its arguments, and
 * ReadReportAsync turns that report into test evidence, hands it and the output to the artifact
 * store when one is given, and deletes the file. The turn passes only when every check passed.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using SydeTor.Coding.Tools.BackgroundShell;
using SydeTor.Missions;

namespace SydeTor.Coding.Routing;

/// <summary>
/// The acceptance gate: runs the repository's acceptance commands (the workspace's own, else the
/// configured ones) argv-only in the workspace, and passes a turn only when every command exits
/// as expected and prints what it must. A command with a report format gets a report path under
/// <paramref name="reportScratchDirectory"/> for <c>{reportPath}</c>; its TRX or JUnit report is read into
/// test evidence (kept through <paramref name="artifacts"/>) and must show the tests passed.
/// </summary>
public sealed class CodingCommandAcceptanceVerifier(
    ShellExecTool shell,
    IOptions<CodingOptions> options,
    ICodingTestReportArtifacts? artifacts = null,
    string? reportScratchDirectory = null) : ICodingAcceptanceVerifier
{
    /// <summary>
    /// Arguments keep this marker as it stands when no report path is made, either because the
    /// command has no report kind or because no scratch directory was given.
    /// </summary>
    private const string ReportPathMarker = "{reportPath}";

    /// <summary>
    /// Only the tail is kept: 5,000 characters of output keep the last 2,000.
    /// </summary>
    private const int EvidenceCharacters = 2_000;

    public async Task<CodingAcceptanceResult> VerifyAsync(CodingAcceptanceContext context, CancellationToken ct = default)
    {
        // The workspace's list replaces the configured one entirely; the two are never merged.
        var commands = context.Workspace.AcceptanceChecks.Count > 0
            ? context.Workspace.AcceptanceChecks
            : options.Value.Acceptance.Commands;
        // No commands gives Unverified, not Passed, so an empty list never proves a turn done.
        if (commands.Count == 0)
            return CodingAcceptanceResult.Unverified("No acceptance checks are configured for this repository.");

        var root = context.Workspace.FullRoot;
        var checks = new List<CodingAcceptanceCheck>();
        foreach (var command in commands)
        {
            // The validation message is the check's evidence, and the check counts as failed.
            if (command.ValidationError() is { } invalid)
            {
                checks.Add(new CodingAcceptanceCheck { Name = command.Name, Passed = false, Evidence = invalid });
                continue;
            }
            // One id per run names the report file and is passed into the evidence, tying the two
            // together.
            var runId = Guid.NewGuid();
            string? report = null;
            if (command.ReportKind is { } reportKind && reportScratchDirectory is not null)
            {
                Directory.CreateDirectory(reportScratchDirectory);
                report = Path.Combine(reportScratchDirectory, runId.ToString("N") + (reportKind == CodingTestReportKind.Trx ? ".trx" : ".xml"));
            }
            var arguments = command.Arguments.Select(a => report is null ? a : a.Replace(ReportPathMarker, report)).ToList();
            var directory = string.IsNullOrEmpty(command.WorkingDirectory) ? root : Path.Combine(root, command.WorkingDirectory);
            var started = DateTime.UtcNow;
            var output = await shell.RunConfiguredCommandAsync(new ShellExecTool.Input
            {
                FileName = command.FileName,
                ArgumentList = arguments,
                WorkingDirectory = directory,
                TimeoutSeconds = command.TimeoutSeconds,
            }, ct).ConfigureAwait(false);
            // When the shell reports an error, its message stands in for the output, both as
            // evidence and for the RequiredOutput search.
            var text = output.Error ?? (output.Stdout + output.Stderr);
            // The required-output match is ordinal, so it is case-sensitive.
            var passed = output.Error is null && !output.TimedOut
                && output.ExitCode == command.ExpectedExitCode
                && (command.RequiredOutput is null || text.Contains(command.RequiredOutput, StringComparison.Ordinal));
            CodingTestEvidence? evidence = null;
            if (report is not null)
            {
                // The run counts as stopped on an error or a timeout, and the output is hashed as
                // the UTF-8 bytes of the same text.
                evidence = await ReadReportAsync(context.ConversationId, runId, report, command, arguments, directory, output.ExitCode,
                    output.Error is not null || output.TimedOut, started, Encoding.UTF8.GetBytes(text), ct).ConfigureAwait(false);
                // The report can only take a pass away; it never turns a failed command into a
                // pass.
                passed &= evidence.Status == CodingTestRunStatus.Passed;
            }
            // ExitCode is null after an error or a timeout.
            checks.Add(new CodingAcceptanceCheck
            {
                Name = command.Name,
                Passed = passed,
                ExitCode = output.Error is null && !output.TimedOut ? output.ExitCode : null,
                TimedOut = output.TimedOut,
                Evidence = text.Length <= EvidenceCharacters ? text : text[^EvidenceCharacters..],
                TestEvidence = evidence,
            });
        }

        var failed = checks.Where(c => !c.Passed).ToList();
        // With three checks and only "build" failing, the summary reads "2 of 3 acceptance checks
        // passed; failed: build."
        return failed.Count == 0
            ? new CodingAcceptanceResult(CodingAcceptanceStatus.Passed, $"All {checks.Count} acceptance checks passed.", checks)
            : new CodingAcceptanceResult(CodingAcceptanceStatus.Failed,
                $"{checks.Count - failed.Count} of {checks.Count} acceptance checks passed; failed: {string.Join(", ", failed.Select(c => c.Name))}.",
                checks);
    }

    /// <summary>Reads the run's report into test evidence, keeps the report and output with the conversation, then removes the report.</summary>
    private async Task<CodingTestEvidence> ReadReportAsync(
        string conversationId, Guid runId, string report, CodingAcceptanceCommand command, IReadOnlyList<string> arguments,
        string directory, int exitCode, bool stopped, DateTime started, byte[] output, CancellationToken ct)
    {
        // Environment names are sorted before hashing, so the same variables give the same hash in
        // any enumeration order; only the hash is kept, not the values.
        var environment = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
            Environment.GetEnvironmentVariables().Keys.Cast<string>().Order(StringComparer.Ordinal)
                .Select(name => name + "=" + Environment.GetEnvironmentVariable(name))))));
        // ReportKind has a value here, since a report path is made only when it does.
        var evidence = BackgroundShellManager.ReadEvidence(runId, report, exitCode, stopped, started,
            new CodingTestCommandIdentity(command.FileName, arguments, directory, environment), command.ReportKind!.Value)
            with { CommandOutputSha256 = Convert.ToHexString(SHA256.HashData(output)) };
        try
        {
            // Without an artifact store the evidence is returned as is, but the finally block
            // still deletes the report.
            if (artifacts is null) return evidence;
            // A missing or empty report gets no report artifact id, while the output is still
            // retained.
            var bytes = File.Exists(report) ? await File.ReadAllBytesAsync(report, ct).ConfigureAwait(false) : [];
            return evidence with
            {
                ReportArtifactId = bytes.Length == 0 ? null : await artifacts.RetainAsync(conversationId, evidence, bytes, ct).ConfigureAwait(false),
                CommandOutputArtifactId = await artifacts.RetainOutputAsync(conversationId, evidence, output, ct).ConfigureAwait(false),
            };
        }
        finally
        {
            // Runs on every exit, including when retention throws, so reports do not pile up in
            // the scratch directory.
            File.Delete(report);
        }
    }
}
