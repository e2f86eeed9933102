/*
 * Runs the configured shell hooks for each lifecycle event of a coding session and folds their
 * results into one outcome. Each public event method builds that event's JSON fields and calls
 * RunAsync, which asks the hook source for the active hooks, keeps those whose event and matcher
 * fit, and runs them one after another through ExecuteAsync. Exit codes are sorted into context, a
 * block reason or warnings. A per-conversation counter shared across calls limits how often Stop
 * and SubagentStop hooks may block in a row.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using SydeTor.Missions;

namespace SydeTor.Coding.Extensions;

/// <summary>What the hooks of one event said: whether one blocked (and why), warnings for the person, and context for the model.</summary>
public sealed record CodingHookOutcome(bool Blocked, string? Reason, IReadOnlyList<string> Warnings, IReadOnlyList<string> Context)
{
    public static CodingHookOutcome None { get; } = new(false, null, [], []);
}

/// <summary>
/// Runs the active hooks of an event as shell commands in the repository folder. Each gets the
/// event as JSON on standard input. Exit 0 succeeds, and its standard output becomes context for
/// SessionStart and UserPromptSubmit; exit 2 blocks the prompt (UserPromptSubmit) or the stop
/// (Stop, SubagentStop: at most <see cref="CodingHooksOptions.MaxStopBlocks"/> times in a row);
/// any other exit, a timeout or a start failure is a warning and never stops the turn.
/// </summary>
public sealed class CodingHooks
{
    /// <summary>
    /// Exit code that means block; it blocks only UserPromptSubmit, Stop and SubagentStop, and for
    /// any other event it is reported as a failure.
    /// </summary>
    private const int BlockExitCode = 2;
    /// <summary>
    /// Output and error text beyond this many characters is cut off, so a chatty hook cannot flood
    /// the context or the warnings.
    /// </summary>
    private const int MaxCapturedChars = 16_000;

    private readonly ICodingHookSource _source;
    private readonly IOptions<CodingOptions> _options;
    /// <summary>
    /// Consecutive blocks per conversation id (or agent id for SubagentStop). It lives as long as
    /// this instance, which is registered as a singleton.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _stopBlocks = new(StringComparer.Ordinal);

    public CodingHooks(ICodingHookSource source, IOptions<CodingOptions> options)
    {
        _source = source;
        _options = options;
    }

    /// <summary>
    /// UserPromptSubmit and Stop pass no subject, so a matcher other than blank or "*" is tested
    /// against an empty string.
    /// </summary>
    public Task<CodingHookOutcome> UserPromptSubmitAsync(string conversationId, string prompt, string? cwd, CancellationToken ct)
        => RunAsync(CodingHookEvent.UserPromptSubmit, null, conversationId, cwd, new() { ["prompt"] = prompt }, ct);

    public Task<CodingHookOutcome> SessionStartAsync(string conversationId, string source, string? cwd, CancellationToken ct)
        => RunAsync(CodingHookEvent.SessionStart, source, conversationId, cwd, new() { ["source"] = source }, ct);

    public Task<CodingHookOutcome> SessionEndAsync(string conversationId, string reason, string? cwd, CancellationToken ct)
        => RunAsync(CodingHookEvent.SessionEnd, reason, conversationId, cwd, new() { ["reason"] = reason }, ct);

    public Task<CodingHookOutcome> PreCompactAsync(string conversationId, string reason, string? cwd, CancellationToken ct)
        => RunAsync(CodingHookEvent.PreCompact, reason, conversationId, cwd, new() { ["reason"] = reason }, ct);

    public Task<CodingHookOutcome> NotificationAsync(string conversationId, string kind, string message, string? cwd, CancellationToken ct)
        => RunAsync(CodingHookEvent.Notification, kind, conversationId, cwd, new() { ["kind"] = kind, ["message"] = message }, ct);

    public Task<CodingHookOutcome> StopAsync(string conversationId, string? cwd, bool completed, bool cancelled, string? error, CancellationToken ct)
        => RunAsync(CodingHookEvent.Stop, null, conversationId, cwd, new() { ["completed"] = completed, ["cancelled"] = cancelled, ["error"] = error }, ct);

    public Task<CodingHookOutcome> SubagentStopAsync(string agentId, string parentId, string title, string state, string? result, string? error, string? cwd, CancellationToken ct)
        => RunAsync(CodingHookEvent.SubagentStop, state, agentId, cwd,
            new() { ["parent_id"] = parentId, ["title"] = title, ["state"] = state, ["result"] = result, ["error"] = error }, ct);

    /// <summary>The prompt with the hooks' context appended in a tagged block; unchanged when there is none.</summary>
    public static string WithContext(string message, CodingHookOutcome outcome)
        => WithSessionContext(message, outcome.Context.Count == 0 ? null : string.Join("\n\n", outcome.Context));

    /// <summary>The SessionStart hooks' context as one text, or null when they gave none.</summary>
    public static string? SessionContext(CodingHookOutcome outcome)
        => outcome.Context.Count == 0 ? null : string.Join("\n\n", outcome.Context);

    /// <summary>The message with <paramref name="context"/> appended in a tagged block; unchanged when it is blank.</summary>
    public static string WithSessionContext(string message, string? context)
        => string.IsNullOrWhiteSpace(context) ? message : $"{message}\n\n<hook-context>\n{context.Trim()}\n</hook-context>";

    /// <summary>
    /// Hooks run one at a time in the order the source gives them. Every matching hook runs even
    /// after one has blocked.
    /// </summary>
    private async Task<CodingHookOutcome> RunAsync(CodingHookEvent hookEvent, string? subject, string conversationId, string? cwd,
        Dictionary<string, object?> fields, CancellationToken ct)
    {
        var hooks = (await _source.GetActiveHooksAsync(cwd, ct).ConfigureAwait(false))
            .Where(h => h.Event == hookEvent && Matches(h.Matcher, subject))
            .ToList();
        // With no Stop hooks left, any earlier run of blocks is over, so the counter is cleared.
        if (hooks.Count == 0)
        {
            if (hookEvent == CodingHookEvent.Stop)
                _stopBlocks.TryRemove(conversationId, out _);
            return CodingHookOutcome.None;
        }

        // These are added after the event's own fields, so they replace any field of the same
        // name; the one JSON text is given to every hook.
        fields["hook_event_name"] = hookEvent.ToString();
        fields["session_id"] = conversationId;
        fields["cwd"] = cwd;
        var input = JsonSerializer.Serialize(fields);
        var options = _options.Value.Hooks;
        var warnings = new List<string>();
        var context = new List<string>();
        string? blockReason = null;
        foreach (var hook in hooks)
        {
            // A configured timeout of zero or less becomes one second.
            var (exit, output, error) = await ExecuteAsync(hook.Command, cwd, input, conversationId, hookEvent, TimeSpan.FromSeconds(Math.Max(1, options.TimeoutSeconds)), ct).ConfigureAwait(false);
            if (exit == 0)
            {
                // Only these two events take output as context; a successful hook's output at
                // other events is discarded.
                if (hookEvent is CodingHookEvent.UserPromptSubmit or CodingHookEvent.SessionStart && !string.IsNullOrWhiteSpace(output))
                    context.Add(output.Trim());
            }
            else if (exit == BlockExitCode && hookEvent is CodingHookEvent.UserPromptSubmit or CodingHookEvent.Stop or CodingHookEvent.SubagentStop)
            {
                // The first blocking hook's reason is kept. Its standard error is used, or a
                // generic sentence naming the command when that is blank.
                blockReason ??= string.IsNullOrWhiteSpace(error) ? $"A {hookEvent} hook blocked this ({hook.Command})." : error.Trim();
            }
            else
            {
                // A null exit means the hook did not start or timed out, and the error then holds
                // the reason.
                warnings.Add(exit is null
                    ? $"{hookEvent} hook \"{hook.Command}\" did not finish: {error}"
                    : $"{hookEvent} hook \"{hook.Command}\" failed (exit {exit}){(string.IsNullOrWhiteSpace(error) ? "." : ": " + error.Trim())}");
            }
        }

        if (blockReason is not null && hookEvent is CodingHookEvent.Stop or CodingHookEvent.SubagentStop)
        {
            // With MaxStopBlocks 3, blocks one to three are honoured; the fourth gives a count of
            // 4, is turned into a warning, and resets the counter so a later block starts again at
            // 1.
            var blocks = _stopBlocks.AddOrUpdate(conversationId, 1, (_, n) => n + 1);
            if (blocks > options.MaxStopBlocks)
            {
                _stopBlocks.TryRemove(conversationId, out _);
                warnings.Add($"A {hookEvent} hook blocked {options.MaxStopBlocks} times in a row; its block was ignored: {blockReason}");
                blockReason = null;
            }
        }
        else if (hookEvent is CodingHookEvent.Stop)
        {
            // A Stop run that did not block breaks the streak.
            _stopBlocks.TryRemove(conversationId, out _);
        }

        return new CodingHookOutcome(blockReason is not null, blockReason, warnings, context);
    }

    private static bool Matches(string? matcher, string? subject)
    {
        // A blank or "*" matcher accepts every subject, including a null one.
        if (string.IsNullOrWhiteSpace(matcher) || matcher == "*")
            return true;
        try
        {
            // The one-second limit keeps a slow pattern from stalling the event. A pattern that is
            // not valid throws ArgumentException, and that hook is then skipped as not matching.
            return Regex.IsMatch(subject ?? "", matcher, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Exit code (null when it could not start or timed out), standard output, and standard error or the failure.</summary>
    private static async Task<(int? Exit, string Output, string Error)> ExecuteAsync(string command, string? cwd, string input,
        string conversationId, CodingHookEvent hookEvent, TimeSpan timeout, CancellationToken ct)
    {
        // A working folder that is missing or not given falls back to the process's current
        // directory.
        var start = new ProcessStartInfo
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = cwd is not null && Directory.Exists(cwd) ? cwd : Environment.CurrentDirectory,
        };
        // PlatformShell chooses how the command text is launched; only the settings above and the
        // environment below are set here.
        PlatformShell.SetCommand(start, command);
        start.Environment["MILEVAN_HOOK_EVENT"] = hookEvent.ToString();
        start.Environment["MILEVAN_CONVERSATION_ID"] = conversationId;
        // The project folder is set whenever cwd is given, even if the working folder fell back
        // because it does not exist.
        if (cwd is not null)
            start.Environment["MILEVAN_PROJECT_DIR"] = cwd;

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A command that cannot be started becomes a null exit with the exception message,
            // which the caller reports as a warning.
            return (null, "", ex.Message);
        }

        // Both streams are drained before input is written and before waiting, so a hook that
        // fills a pipe buffer cannot stall the wait. These reads are not tied to the caller's
        // token.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            // Standard input is closed after writing so a hook that reads to the end sees end of
            // input.
            await process.StandardInput.WriteAsync(input).ConfigureAwait(false);
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // The hook does not read its input.
        }

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the wait at the timeout or when the caller cancels, whichever
        // comes first.
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed, so child processes of the shell end too; an
            // exception because the process already exited is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Cancellation by the caller is rethrown, so only a timeout is turned into a warning
            // result.
            ct.ThrowIfCancellationRequested();
            return (null, "", $"timed out after {timeout.TotalSeconds:0} s");
        }

        return (process.ExitCode, Cap(await output.ConfigureAwait(false)), Cap(await error.ConfigureAwait(false)));
    }

    /// <summary>
    /// A 20,000-character output keeps its first 16,000 characters.
    /// </summary>
    private static string Cap(string text) => text.Length <= MaxCapturedChars ? text : text[..MaxCapturedChars];
}

/// <summary>Registers the hook source and runner. The host registers the <see cref="ICodingHookApprovalStore"/>.</summary>
public static class CodingHooksServiceCollectionExtensions
{
    /// <summary>
    /// TryAdd keeps any source or runner registered earlier, so a host can supply its own
    /// implementations before calling this.
    /// </summary>
    public static IServiceCollection AddCodingHooks(this IServiceCollection services)
    {
        services.TryAddSingleton<ICodingHookSource, CodingHookSource>();
        services.TryAddSingleton<CodingHooks>();
        return services;
    }
}
