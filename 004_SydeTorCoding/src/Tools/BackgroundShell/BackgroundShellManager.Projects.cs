/*
 * Runs reviewed project commands as background shells of a task and turns their test reports into
 * evidence. StartProjectAsync checks the revision and runs the validator. It then builds a start
 * record that runs the program with its arguments directly, cuts the inherited environment down to
 * an allow list, and passes it through the shared Prepare and Launch path with a Conclude callback
 * and a timeout timer. Finish runs Conclude under the shell's gate once the process has exited.
 * Conclude records a one-line result and, when a report is expected, reads it with ReadEvidence
 * before a background task completes and publishes the evidence. WaitForProjectAsync lets the step
 * that started the command wait for that exit and read the result back.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Tools.BackgroundShell;

public sealed partial class BackgroundShellManager
{
    /// <summary>
    /// Replaced inside each argument only when a report path exists; otherwise any marker is passed
    /// on literally.
    /// </summary>
    private const string ReportPathMarker = "{reportPath}";

    /// <summary>Variables every project command sees besides the ones its definition names.</summary>
    private static readonly string[] BaseEnvironment =
        ["PATH", "HOME", "USERPROFILE", "TEMP", "TMP", "TMPDIR", "SystemRoot", "ComSpec", "LANG", "DOTNET_ROOT"];

    /// <summary>
    /// Refuses new commands while a stopped process tree did not exit (cleanup pending): its processes are
    /// outside the manager's control.
    /// </summary>
    public void CheckContainment()
    {
        // A single cleanup-pending shell of any owner blocks every caller, not just its own task.
        lock (_gate)
            if (_shells.Values.Any(s => s.Status == BackgroundShellStatus.CleanupPending))
                throw new InvalidOperationException("A stopped command is still running. Check its processes before starting another.");
    }

    /// <summary>
    /// Starts a reviewed project command: its program and arguments (no shell) in its folder under the task
    /// checkout, seeing only the named environment variables, stopped after its timeout. <c>{reportPath}</c>
    /// in the arguments becomes a report file under <paramref name="scratchDirectory"/>; when the command
    /// ends, a TRX or JUnit report is read into test evidence, kept through <paramref name="artifacts"/> and
    /// handed to <paramref name="publish"/>. <paramref name="validate"/> runs first and the process starts
    /// inside <paramref name="resume"/>.
    /// </summary>
    public async Task<BackgroundShellInfo> StartProjectAsync(
        TaskCommandBinding binding,
        TaskProjectCommandRevision reviewed,
        Func<CancellationToken, Task> validate,
        Action<Action> resume,
        Action<CodingTestEvidence> publish,
        ICodingTestReportArtifacts? artifacts,
        string scratchDirectory,
        CancellationToken ct,
        Guid? invocation = null)
    {
        reviewed.RequireRunnable();
        // Both checks run before the scratch folder is created or anything is started, so a
        // refusal leaves nothing behind.
        await validate(ct).ConfigureAwait(false);
        var definition = reviewed.Definition;
        var (directory, _) = definition.ObserveDirectory(binding.WorkingDirectory);
        var runId = Guid.NewGuid();
        string? report = null;
        // Commands judged only by their exit code get no report path and no source snapshot.
        if (definition.ExpectedEvidence != ProjectCommandExpectedEvidence.ProcessExit)
        {
            Directory.CreateDirectory(scratchDirectory);
            // The "N" format gives 32 hex digits without hyphens. TRX reports end in .trx and
            // every other report kind ends in .xml.
            report = Path.Combine(scratchDirectory, runId.ToString("N") + (definition.ExpectedEvidence == ProjectCommandExpectedEvidence.Trx ? ".trx" : ".xml"));
        }
        var arguments = definition.Arguments.Select(a => report is null ? a : a.Replace(ReportPathMarker, report)).ToArray();
        var start = new ProcessStartInfo(definition.Executable);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Names match case-insensitively. The start record begins with a copy of this process's
        // environment, and ToList takes the keys first because removing entries while enumerating
        // the dictionary would throw.
        var allowed = BaseEnvironment.Concat(definition.EnvironmentReferences).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in start.Environment.Keys.Where(name => !allowed.Contains(name)).ToList())
            start.Environment.Remove(name);
        // Entries are sorted by key so the same environment always gives the same hash, whatever
        // the dictionary order. They are joined as key=value lines and the SHA-256 is written as
        // uppercase hex.
        var environmentFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
            start.Environment.OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => e.Key + "=" + e.Value)))));
        // Every purpose other than Run counts as a build or test command.
        var kind = reviewed.Candidate.Purpose == ProjectCommandPurpose.Run
            ? BackgroundShellKind.Project : BackgroundShellKind.ProjectBuildTestCommand;
        // The source a test run reads, so its evidence can tell later whether it still describes the checkout.
        var source = report is null ? null : await TrySnapshotAsync(binding.WorkingDirectory).ConfigureAwait(false);
        // Taken before launch, so the reported duration includes process start.
        var started = DateTime.UtcNow;
        // Conclude captures this variable before Prepare creates the shell. It runs only after the
        // process exits, by which time the variable has been assigned.
        Shell shell = null!;
        // For display only: arguments containing a space are quoted. The process itself receives
        // ArgumentList. TrimEnd drops the trailing space left when there are no arguments.
        var command = definition.Executable + " " + string.Join(' ', arguments.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
        shell = Prepare(binding.TaskId, command.TrimEnd(), directory, reviewed.Candidate.DisplayName, kind, binding, start,
            invocation, () => Conclude());
        // If the start throws, no timer is created.
        var info = Launch(shell, resume);
        // One-shot timer. Stopping through it sets StopRequested, so a timeout is reported the
        // same way as a manual stop.
        var timeout = new Timer(_ => StopShell(shell), null, TimeSpan.FromSeconds(definition.TimeoutSeconds), Timeout.InfiniteTimeSpan);
        _ = shell.Exited.Task.ContinueWith(_ => timeout.Dispose(), TaskScheduler.Default);
        return info;

        // Runs under the shell's gate once the process exited.
        void Conclude()
        {
            var exit = shell.Process.ExitCode;
            if (report is null)
            {
                // A timeout also ends up as "Stopped.".
                shell.ProjectCommandResult = shell.StopRequested ? "Stopped." : $"Exit code {exit}.";
                return;
            }
            var evidence = ReadEvidence(runId, report, exit, shell.StopRequested, started,
                new CodingTestCommandIdentity(definition.Executable, arguments, directory, environmentFingerprint),
                definition.ExpectedEvidence == ProjectCommandExpectedEvidence.Trx ? CodingTestReportKind.Trx : CodingTestReportKind.JUnit);
            shell.ProjectEvidence = evidence;
            // Example: 10 passed, 1 failed, 1 error and 2 skipped give "TestFailures: 10 passed, 2
            // failed, 2 skipped.".
            shell.ProjectCommandResult = evidence.Counts is { } counts
                ? $"{evidence.Status}: {counts.Passed} passed, {counts.Failed + counts.Errors} failed, {counts.Skipped} skipped."
                : $"{evidence.Status}: {evidence.Message}";
            // The output is captured now, while still under the gate, so later changes cannot
            // alter what gets hashed.
            var output = Encoding.UTF8.GetBytes(shell.Output.ToString());
            // Snapshots, file reads and retention run off the gate and are not awaited.
            // ProjectEvidence keeps the evidence without the fields added here; only publish
            // receives them.
            _ = Task.Run(async () =>
            {
                var after = source is null ? null : await TrySnapshotAsync(binding.WorkingDirectory).ConfigureAwait(false);
                var kept = evidence with
                {
                    CommandOutputSha256 = Convert.ToHexString(SHA256.HashData(output)),
                    Source = source,
                    SourceAfter = after,
                    Status = evidence.Status == CodingTestRunStatus.Passed && source is not null && after != source
                        ? CodingTestRunStatus.SourceChangedDuringTests : evidence.Status,
                };
                if (artifacts is not null)
                {
                    // A missing or empty report gets no report artifact, while the output is
                    // retained either way. CancellationToken.None keeps retention from being cut
                    // short.
                    var bytes = File.Exists(report) ? await File.ReadAllBytesAsync(report).ConfigureAwait(false) : [];
                    kept = kept with
                    {
                        ReportArtifactId = bytes.Length == 0 ? null
                            : await artifacts.RetainAsync(binding.TaskId, kept, bytes, CancellationToken.None).ConfigureAwait(false),
                        CommandOutputArtifactId = await artifacts.RetainOutputAsync(binding.TaskId, kept, output, CancellationToken.None).ConfigureAwait(false),
                    };
                }
                publish(kept);
            });
        }
    }

    /// <summary>
    /// Waits until the task's project command <paramref name="id"/>, started for <paramref name="invocation"/>,
    /// has exited; returns its final state and the test evidence its report gave (null without a report).
    /// </summary>
    public async Task<(BackgroundShellInfo Run, CodingTestEvidence? Evidence)> WaitForProjectAsync(
        string taskId, string id, Guid invocation, CancellationToken ct)
    {
        // Unknown ids, another task's ids and terminal ids throw here.
        var shell = FindForTask(taskId, id);
        if (shell.ProjectInvocation != invocation)
            throw new InvalidOperationException("That command does not belong to this preparation step.");
        // The token cancels only this wait, not the command.
        await shell.Exited.Task.WaitAsync(ct).ConfigureAwait(false);
        // Taken under the gate so the state and the evidence come from the same moment.
        lock (shell.Gate)
            return (shell.Snapshot(), shell.ProjectEvidence);
    }

    private static async Task<CodingTestSourceSnapshot?> TrySnapshotAsync(string directory)
    {
        // Any of these failures gives null, which skips the source-change check in Conclude.
        try { return await CodingTestEvidenceSource.SnapshotAsync(directory, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>Reads a TRX or JUnit report into test evidence; a missing or unreadable report says so in the status.</summary>
    internal static CodingTestEvidence ReadEvidence(
        Guid runId, string report, int exitCode, bool stopped, DateTime started,
        CodingTestCommandIdentity command, CodingTestReportKind kind)
    {
        // FinishedUtc and Duration read the clock separately.
        CodingTestEvidence Evidence(CodingTestRunStatus status, CodingTestCounts? counts, string? message, byte[]? raw) => new()
        {
            RunId = runId,
            Status = status,
            ReportKind = kind,
            Counts = counts,
            Message = message,
            Command = command,
            FinishedUtc = DateTime.UtcNow,
            Duration = DateTime.UtcNow - started,
            RawReportSha256 = raw is null ? null : Convert.ToHexString(SHA256.HashData(raw)),
        };
        // A stopped run always counts as failed, even if it wrote a report.
        if (stopped) return Evidence(CodingTestRunStatus.CommandFailed, null, "The command was stopped.", null);
        // With no report, exit code 0 means the report is missing and any other code means the
        // command failed.
        if (!File.Exists(report))
            return Evidence(exitCode == 0 ? CodingTestRunStatus.ArtifactMissing : CodingTestRunStatus.CommandFailed, null,
                $"No report was written (exit code {exitCode}).", null);
        var raw = File.ReadAllBytes(report);
        CodingTestCounts counts;
        try
        {
            var root = XDocument.Parse(Encoding.UTF8.GetString(raw)).Root!;
            // A missing or non-numeric attribute counts as 0.
            int Count(XElement? element, string attribute) => int.TryParse(element?.Attribute(attribute)?.Value, out var n) ? n : 0;
            if (kind == CodingTestReportKind.Trx)
            {
                // The first Counters element anywhere is used, matched by local name so the XML
                // namespace is ignored.
                var counters = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Counters")
                    ?? throw new FormatException("The TRX report has no counters.");
                var total = Count(counters, "total");
                var executed = Count(counters, "executed");
                // Skipped is total minus executed. Example: total 12 and executed 10 give 2
                // skipped.
                counts = new(total, executed, Count(counters, "passed"), Count(counters, "failed"), Count(counters, "error"), total - executed);
            }
            else
            {
                // The root is either a single testsuite or a container whose direct testsuite
                // children are summed. Suites nested deeper are not counted.
                var suites = root.Name.LocalName == "testsuite" ? [root] : root.Elements().Where(e => e.Name.LocalName == "testsuite").ToList();
                int Sum(string attribute) => suites.Sum(s => Count(s, attribute));
                var total = Sum("tests");
                var skipped = Sum("skipped");
                // Passed is derived from the other counts. Example: tests 10, skipped 1, failures
                // 2 and errors 1 give 9 executed and 6 passed.
                counts = new(total, total - skipped, total - skipped - Sum("failures") - Sum("errors"), Sum("failures"), Sum("errors"), skipped);
            }
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or FormatException or NullReferenceException)
        {
            return Evidence(CodingTestRunStatus.ArtifactInvalid, null, "The report could not be read.", raw);
        }
        // Checked in order: failures or errors first, then zero tests, then a nonzero exit with
        // clean counts, which is reported as inconsistent.
        var status = counts.Failed + counts.Errors > 0 ? CodingTestRunStatus.TestFailures
            : counts.Total == 0 ? CodingTestRunStatus.NoTests
            : exitCode != 0 ? CodingTestRunStatus.Inconsistent
            : CodingTestRunStatus.Passed;
        return Evidence(status, counts, null, raw);
    }
}
