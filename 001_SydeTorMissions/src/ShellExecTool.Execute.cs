using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.Processes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Missions;

public sealed partial class ShellExecTool
{
    /// <summary>
    /// Runs one call: a call refused before launch comes back as <see cref="Output.Refusal"/>; the
    /// command's own output is streamed, bounded and scrubbed of the secrets it was given. A
    /// <paramref name="hostOperation"/> run also records <see cref="Output.HostEvidence"/>.
    /// </summary>
    private async Task<Output> ExecuteAsync(Input input, CancellationToken ct, bool hostOperation)
    {
        Prepared prepared;
        try
        {
            prepared = await PrepareAsync(input, ct);
        }
        catch (Exception refusal) when (refusal is ArgumentException or LaunchRefusedException)
        {
            return Output.Refusal(refusal.Message);
        }

        var start = prepared.Start;
        var secrets = prepared.Secrets;
        // The expanded arguments that differ from what the caller wrote carry a resolved secret.
        string[] credentialArguments = prepared.Structured
            ? [.. start.ArgumentList.Where((argument, i) => argument != input.ArgumentList![i])]
            : start.ArgumentList.Count > 0 && start.ArgumentList[^1] != input.Command ? [start.ArgumentList[^1]] : [];
        PlatformShell.RemoveParentSdkOverrides(start);
        if (!prepared.Structured)
            PlatformShell.UseVerbatimCommandLine(start);
        var evidence = hostOperation ? DescribeHostProcess(start, secrets, credentialArguments) : null;

        using var proc = await Task.Run(() => ChildProcessLauncher.Start(start), ct)
            ?? throw new InvalidOperationException("The command did not start.");
        // A command that reads input gets end-of-file instead of waiting forever.
        try { proc.StandardInput.Close(); }
        catch (IOException) { }

        var stdout = new BoundedOutput(MaxCapturedCharacters);
        var stderr = new BoundedOutput(MaxCapturedCharacters);
        var progress = _services.GetService<IAgentToolProgressBroker>();
        var toolCallId = ToolProgressContext.CurrentToolCallId;
        var outputLines = 0;
        var lastReport = 0L;
        void Record(BoundedOutput destination, string line)
        {
            destination.AppendLine(line);
            var lines = Interlocked.Increment(ref outputLines);
            if (progress is null || toolCallId is null)
                return;
            var now = Environment.TickCount64;
            var observed = Interlocked.Read(ref lastReport);
            if (now - observed < ProgressInterval || Interlocked.CompareExchange(ref lastReport, now, observed) != observed)
                return;
            progress.Report(toolCallId, $"Command is running ({lines:N0} output lines received)…");
        }
        proc.OutputLineReceived += line => { if (line is not null) Record(stdout, line); };
        proc.ErrorLineReceived += line => { if (line is not null) Record(stderr, line); };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (prepared.Timeout != Timeout.InfiniteTimeSpan)
            deadline.CancelAfter(prepared.Timeout);
        var timedOut = false;
        try
        {
            await proc.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The deadline ends the whole process tree; the output so far is still returned.
            timedOut = true;
            await EndTreeAsync(proc);
        }
        catch (OperationCanceledException)
        {
            // An aborted turn leaves no detached process behind.
            await EndTreeAsync(proc);
            throw;
        }

        return new Output
        {
            ExitCode = proc.HasExited ? proc.ExitCode : -1,
            Stdout = stdout.Render(secrets.Scrub),
            Stderr = stderr.Render(secrets.Scrub),
            TimedOut = timedOut,
            LocalProcessCompleted = !timedOut && proc.HasExited,
            HostEvidence = evidence
        };
    }

    /// <summary>Kills the process tree and waits at most five seconds for it to be reaped.</summary>
    private static async Task EndTreeAsync(IChildProcess proc)
    {
        try { proc.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        try { await proc.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException) { }
    }
}
