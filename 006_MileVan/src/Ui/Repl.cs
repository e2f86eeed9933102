/*
 * Runs an interactive console loop over one coding conversation. Each prompt line is either a
 * slash command, dispatched by HandleCommandAsync, or a request handed to the TurnRunner by
 * RunMessageAsync together with the current lane. The loop owns the per-conversation state: the
 * conversation id, the current lane, whether that lane was chosen explicitly, and whether the
 * session is known to exist in the store. /new, /fork and /resume change the id only after the
 * runner has selected the new task, and session-end hooks run in the callback the runner invokes
 * before a different task is selected. One Ctrl+C handler stays installed for the whole loop and
 * cancels the running turn through _turnCts; long commands add their own temporary handlers next
 * to it.
 */
using System.Text;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Prompting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;

namespace MileVan.Ui;

/// <summary>
/// Read-eval-print loop: type a request, it runs. Console cancellation
/// cancels the current turn, never the process.
/// </summary>
public sealed class Repl
{
    private readonly ICodingTurnOrchestrator _orchestrator;
    private readonly TurnRunner _runner;
    private readonly ILlmApiKeyProvider _keys;
    private readonly ILlmProviderRegistry _registry;
    private readonly MileVan.Hosting.Secrets.SecretIntake? _secrets;
    private readonly MileVan.Hosting.Secrets.PasswordCsvImporter? _passwordImporter;
    private readonly string _projectRoot;
    /// <summary>
    /// Starts as a fresh id. RunAsync replaces it with InitialConversationId when one is given, and
    /// /new, /fork and /resume reassign it after the runner has switched tasks.
    /// </summary>
    private string _conversationId = NewConversationId();
    /// <summary>
    /// Null when no lane is configured. The prompt and status output then show "none".
    /// </summary>
    private string? _lane;
    /// <summary>
    /// True when the person picked the lane or a model override, so the session's saved selection
    /// must not replace it. It is cleared when a turn reports that the selection was consumed,
    /// after a successful goal run, on /auto and on every session switch.
    /// </summary>
    private bool _explicitLane;
    /// <summary>
    /// Only an explicit initialLane counts here. A model override alone does not stop a resumed
    /// session from restoring its saved lane.
    /// </summary>
    private readonly bool _initialLaneExplicit;
    /// <summary>
    /// Becomes true once the session is known to exist in the store. While it is false, several
    /// commands call EnsureSelectedTaskAsync first. PrintModelAsync reads a missing session with
    /// this flag set as a deleted session, not as one that simply hasn't been saved yet.
    /// </summary>
    private bool _sessionKnown;
    /// <summary>
    /// Non-null only while a turn or a goal run is in progress. OnCancelKeyPress reads it from the
    /// console's cancel thread to decide between cancelling work and counting an idle press.
    /// </summary>
    private CancellationTokenSource? _turnCts;
    /// <summary>
    /// Time of the last idle Ctrl+C. MinValue means no press is pending, so the next press only
    /// shows the reminder.
    /// </summary>
    private DateTime _lastIdleInterrupt = DateTime.MinValue;
    /// <summary>
    /// Completed by the second idle Ctrl+C to wake a waiting prompt. RunContinuationsAsynchronously
    /// keeps the awaiting prompt code from running inline on the cancel handler's thread.
    /// </summary>
    private readonly TaskCompletionSource _exitSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Volatile because the cancel handler writes it on another thread while the loop reads it.
    /// </summary>
    private volatile bool _exitRequested;
    /// <summary>
    /// The background Console.ReadLine kept across calls. When the exit signal wins the race, the
    /// read stays pending here instead of a second read being started.
    /// </summary>
    private Task<string?>? _pendingRead;

    /// <summary>One free-standing session to reopen instead of starting fresh.</summary>
    public string? InitialConversationId { get; init; }
    /// <summary>Host services for sibling command engines. Absent in tests.</summary>
    public IServiceProvider? Services { get; init; }
    /// <summary>Lanverel Code--owned state directory. Absent in tests.</summary>
    public MileVan.Hosting.MileVanDataPaths? DataPaths { get; init; }

    /// <summary>
    /// Stores its dependencies and works out the starting lane. Nothing is selected or read from
    /// the store until RunAsync runs.
    /// </summary>
    public Repl(
        ICodingTurnOrchestrator orchestrator,
        TurnRunner runner,
        ILlmApiKeyProvider keys,
        ILlmProviderRegistry registry,
        string repoRoot,
        string? initialLane,
        string? defaultLane,
        MileVan.Hosting.Secrets.SecretIntake? secrets = null,
        MileVan.Hosting.Secrets.PasswordCsvImporter? passwordImporter = null)
    {
        _orchestrator = orchestrator;
        _runner = runner;
        _keys = keys;
        _registry = registry;
        _projectRoot = repoRoot;
        _secrets = secrets;
        _passwordImporter = passwordImporter;
        // The lane comes from the first of these that is present: the explicit lane, the
        // configured default, the first lane the orchestrator lists. With no lanes at all it stays
        // null.
        _lane = initialLane ?? defaultLane ?? orchestrator.Lanes.FirstOrDefault()?.Name;
        // A non-blank model override already on the runner also counts as an explicit choice. This
        // keeps the saved session selection from silently replacing that model.
        _explicitLane = initialLane is not null || !string.IsNullOrWhiteSpace(runner.ModelOverride);
        _initialLaneExplicit = initialLane is not null;
    }

    /// <summary>
    /// Returns false when the requested session can't be opened: it is missing from the store, it
    /// needs recovery, or its working folder is unavailable. Otherwise it runs the prompt loop
    /// until /quit, EOF or a double Ctrl+C and returns true. An exception thrown inside the loop is
    /// rethrown only after the handler is removed, the end hooks have run and the conversation has
    /// been forgotten.
    /// </summary>
    public async Task<bool> RunAsync()
    {
        // Reopen the given conversation instead of starting fresh.
        if (InitialConversationId is not null)
        {
            _conversationId = InitialConversationId;
        }
        try
        {
            // The task has to be selected before anything reads the workspace. CurrentRootAsync on
            // the next line resolves the working folder of the selected task and throws when there
            // is none.
            await _runner.SelectTaskAsync(
                _conversationId,
                default,
                null,
                InitialConversationId is not null,
                null,
                _projectRoot).ConfigureAwait(false);
            Console.WriteLine($"Lanverel Code - repo: {await CurrentRootAsync().ConfigureAwait(false)}");
            if (InitialConversationId is not null)
            {
                // Holds the runner's task binding while the saved session is restored. It is
                // disposed at the end of this block.
                using var taskOwner = _runner.BindSelectedTask();
                // The session's saved lane wins unless a lane was given explicitly.
                var selected = _runner.Decisions is { } decisions
                    ? await decisions.RestoreSelectionAsync(
                        _conversationId).ConfigureAwait(false)
                    : _runner.Sessions is { } sessions
                        ? await sessions.GetAsync(
                            _conversationId).ConfigureAwait(false)
                        : null;
                var session = selected;
                _sessionKnown = true;
                // Only a store that exists and does not return the session counts as unavailable.
                // A host with no store resumes blind, with no title or saved lane.
                if (session is null && _runner.Sessions is not null)
                {
                    Console.Error.WriteLine("This session is unavailable. Start a new session instead.");
                    return false;
                }
                // Route from the saved selection wins over the stored lane name. Neither replaces
                // a lane that was passed in explicitly at construction.
                if (!_initialLaneExplicit &&
                    (session?.Selection?.Route ?? session?.LaneName) is { } lane)
                    _lane = lane;
                // Shows at most the first 8 characters of the id; a 32-character id prints as its
                // first 8. With no session record, the title is left out and the last-activity
                // value is empty.
                Console.WriteLine(
                    $"Resumed session {_conversationId[..Math.Min(8, _conversationId.Length)]}" +
                    $"{(session is null ? "" : $" \"{session.Title}\"")}" +
                    $" (last activity {session?.LastActivityUtc.ToLocalTime():g}).");
            }
            // Start hooks get "resume" when an id was given and "startup" otherwise. This happens
            // inside the try, so a missing working folder during the hook approval offers also
            // ends the start quietly.
            await RunSessionStartAsync(InitialConversationId is null ? "startup" : "resume").ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is MileVan.Hosting.TaskRecoveryRequiredException or
            SydeTor.Coding.Agents.TaskWorktreeUnavailableException)
        {
            // Only these two exception types turn into the false result. Any other startup failure
            // escapes before the Ctrl+C handler is installed.
            Console.Error.WriteLine($"This session is unavailable. {exception.Message}");
            return false;
        }
        Console.WriteLine("Type a request, or /help. Ctrl+C cancels a running turn.");
        // An empty lane list does not stop the loop, because /key, /install and /lane can still
        // add a lane.
        if (_orchestrator.Lanes.Count == 0)
        {
            Console.WriteLine("No lanes configured. Install Claude Code, Codex, Gemini CLI, or Grok Build CLI, or set an API key with /key.");
        }

        // Installed once and kept for the whole session. Console.ReadLine is
        // uncancellable, so a per-turn handler would leave the CTS registered
        // after the turn and a later Ctrl+C would cancel a disposed source.
        Console.CancelKeyPress += OnCancelKeyPress;
        // Holds any exception from the loop so cleanup can run before it is rethrown.
        Exception? startupSensitiveContinuation = null;
        try
        {
            // The loop also ends when _exitRequested is set while a command without a turn token
            // is running. For example, two idle Ctrl+C presses during /models set it, and the
            // do-while condition then ends the loop after that command.
            do
            {
                Console.Write($"milevan ({_lane ?? "none"})> ");
                // Null means either EOF or the exit signal from a second idle Ctrl+C, and both end
                // the loop.
                var line = await ReadPromptLineAsync().ConfigureAwait(false);
                if (line is null) break; // EOF
                line = line.Trim();
                // Blank lines never take the task binding and never reach the runner.
                if (line.Length == 0) continue;
                // Declared inside the loop body, so each line holds the binding until the end of
                // its iteration.
                using var taskOwner = _runner.BindSelectedTask();

                // A false result from HandleCommandAsync means quit. The three exception types
                // below are printed and the loop carries on. Any other exception from a command
                // ends the session through the outer catch.
                if (line.StartsWith('/'))
                {
                    try
                    {
                        if (!await HandleCommandAsync(line).ConfigureAwait(false)) break;
                    }
                    catch (Exception exception) when (
                        exception is MileVan.Hosting.TaskOwnedElsewhereException or
                        MileVan.Hosting.TaskRecoveryRequiredException or
                        SydeTor.Coding.Agents.TaskWorktreeUnavailableException)
                    {
                        Console.WriteLine(exception.Message);
                    }
                    continue;
                }

                // Any line not starting with '/' is a request, including an @lane or @path prefix,
                // which RunMessageAsync interprets.
                await RunMessageAsync(line).ConfigureAwait(false);
            }
            while (!_exitRequested);
        }
        catch (Exception exception)
        {
            // Captured, not rethrown here, so the cleanup below always runs first.
            startupSensitiveContinuation = exception;
        }
        // Removed before the end hooks run, so a Ctrl+C during cleanup falls back to the console's
        // default behaviour.
        Console.CancelKeyPress -= OnCancelKeyPress;
        // End hooks get "exit" as the reason, and then the runner drops the conversation.
        await RunSessionEndAsync("exit").ConfigureAwait(false);
        await _runner.ForgetConversationAsync(_conversationId).ConfigureAwait(false);
        if (startupSensitiveContinuation is not null)
        {
            // ExceptionDispatchInfo rethrows with the original stack trace instead of starting a
            // new one at this line.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(startupSensitiveContinuation).Throw();
        }
        return true;
    }

    /// <summary>
    /// The console's input has exactly one active read at a time. Moving that
    /// read to a background task lets Ctrl+C wake a waiting prompt instead of
    /// being delayed until the person presses Enter (or forever when stdin has
    /// no interactive source).
    /// </summary>
    private async Task<string?> ReadPromptLineAsync()
    {
        // Starts a read only when none is pending. After the exit signal has won once, the same
        // unfinished read is reused and is never duplicated.
        _pendingRead ??= Task.Run(Console.ReadLine);
        var completed = await Task.WhenAny(_pendingRead, _exitSignal.Task)
            .ConfigureAwait(false);
        // The exit signal finished first. The read is abandoned, and the caller sees null just as
        // it would for EOF.
        if (completed != _pendingRead)
        {
            return null;
        }

        // The read has finished, so awaiting it returns immediately. Clearing the field lets the
        // next prompt start a fresh read, and lets commands read Console directly without
        // competing with a background read.
        var line = await _pendingRead.ConfigureAwait(false);
        _pendingRead = null;
        return line;
    }

    /// <summary>
    /// Throws TaskWorktreeUnavailableException when the runner has no workspace for the
    /// conversation or its FullRoot is null. Both RunAsync's startup catch and the command catch
    /// handle that type.
    /// </summary>
    private async Task<string> CurrentRootAsync() =>
        (await _runner.ReadSelectedWorkspaceAsync(_conversationId).ConfigureAwait(false))
            ?.FullRoot ?? throw new SydeTor.Coding.Agents.TaskWorktreeUnavailableException(
                "The task's working folder is unavailable.");

    /// <summary>
    /// Does nothing when no host services exist, such as in tests. It first offers any pending
    /// repository hook and permission approvals, so an approval given now is on record before the
    /// start hooks run for this source.
    /// </summary>
    private async Task RunSessionStartAsync(string source)
    {
        if (Services is null)
        {
            return;
        }
        using var taskOwner = _runner.BindSelectedTask();
        await OfferRepositoryHooksAsync(onlyWhenPending: true).ConfigureAwait(false);
        await OfferRepositoryPermissionsAsync(onlyWhenPending: true).ConfigureAwait(false);
        var result = await _runner.RunSessionStartHooksAsync(
            _conversationId, source).ConfigureAwait(false);
        foreach (var warning in result.Warnings) Console.Error.WriteLine("[hooks] " + warning);
        // Hook context is appended to earlier pending context, separated by a blank line. For
        // example, pending "A" plus hook context "B" becomes "A\n\nB".
        if (result.Context is not null)
        {
            _runner.PendingContext = _runner.PendingContext is null
                ? result.Context
                : _runner.PendingContext + "\n\n" + result.Context;
        }
    }

    /// <summary>
    /// Unlike the start path, this runs even without host services. Each warning the runner returns
    /// is printed to stderr with a "[hooks]" prefix.
    /// </summary>
    private async Task RunSessionEndAsync(string reason)
    {
        foreach (var warning in await _runner.RunSessionEndHooksAsync(
            _conversationId, reason).ConfigureAwait(false))
        {
            Console.Error.WriteLine("[hooks] " + warning);
        }
    }

    /// <summary>
    /// Sends one prompt to several models and has them rank or review each
    /// other's answers; an optional judge settles a remaining disagreement.
    /// Ctrl+C cancels the whole run.
    /// </summary>
    private async Task RunPanelReviewAsync(string arguments)
    {
        // ParseCompare returns an empty question for no arguments or for flags with no text after
        // them, and both print the usage.
        var (question, models, judge) = ParseCompare(arguments);
        if (question.Length == 0)
        {
            Console.WriteLine("Usage: /compare [--models lane[:model],lane[:model],...] [--judge lane[:model]] <prompt>");
            Console.WriteLine("  Without --models the first configured API lanes answer. With --judge the models review each other's answers and may concede;");
            Console.WriteLine("  the judge decides only if they still disagree. Without --judge every model ranks every answer blind.");
            return;
        }
        if (Services?.GetService(typeof(SydeTor.Coding.Review.ModelPanelReviewService))
            is not SydeTor.Coding.Review.ModelPanelReviewService panel)
        {
            Console.WriteLine("Comparing models is unavailable in this host.");
            return;
        }
        // A dedicated token and handler cover the whole panel run. The session-wide handler still
        // fires on the same press and, with no turn token set, treats it as an idle interrupt as
        // well.
        using var cts = new CancellationTokenSource();
        void Cancel(object? _, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            cts.Cancel();
        }
        Console.CancelKeyPress += Cancel;
        try
        {
            // The review is stored under this conversation, so a session not yet known to the
            // store is created through the runner first.
            if (!_sessionKnown && _runner.Sessions is not null)
            {
                await _runner.EnsureSelectedTaskAsync(_conversationId, cts.Token).ConfigureAwait(false);
                _sessionKnown = true;
            }
            await _runner.ReadSelectedWorkspaceAsync(_conversationId, cts.Token).ConfigureAwait(false);
            Console.Error.WriteLine(judge is null
                ? "[compare] Asking the models, then having them rank the answers blind. Ctrl+C cancels."
                : $"[compare] Asking the models; they review each other's answers and may concede, and {judge} judges a disagreement. Ctrl+C cancels.");
            // Passes the parsed question, optional model picks and optional judge, plus the
            // conversation id, as one request. Only the summary text is printed.
            var result = await panel.ReviewAsync(
                new SydeTor.Coding.Review.ModelPanelReviewRequest(
                    question, null, null, _conversationId, models, judge),
                cts.Token).ConfigureAwait(false);
            Console.WriteLine(result.Summary);
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("[compare] Cancelled.");
        }
        catch (InvalidOperationException exception)
        {
            Console.Error.WriteLine($"[compare] {exception.Message}");
        }
        finally
        {
            Console.CancelKeyPress -= Cancel;
        }
    }

    /// <summary>
    /// `--models a,b --judge c question`, `--judge c question`, or a bare
    /// question. Each reviewer entry is a lane or `lane:model`; the judge entry
    /// is one lane or `lane:model`. Any other flag ends the options.
    /// </summary>
    public static (string Question, IReadOnlyList<SydeTor.Coding.Review.ModelPanelPick>? Models,
        SydeTor.Coding.Review.ModelPanelPick? Judge) ParseCompare(string arguments)
    {
        var rest = arguments.Trim();
        IReadOnlyList<SydeTor.Coding.Review.ModelPanelPick>? models = null;
        SydeTor.Coding.Review.ModelPanelPick? judge = null;
        while (rest.StartsWith("--", StringComparison.Ordinal))
        {
            // Only spaces and tabs separate the flag from its value; any other whitespace stays
            // inside the token.
            var flagEnd = rest.IndexOfAny([' ', '\t']);
            var flag = flagEnd < 0 ? rest : rest[..flagEnd];
            if (flag is not ("--models" or "--judge"))
            {
                break;
            }

            // A flag at the very end, such as "--judge" alone, gets an empty value and leaves an
            // empty question.
            var tail = flagEnd < 0 ? "" : rest[flagEnd..].TrimStart();
            var valueEnd = tail.IndexOfAny([' ', '\t']);
            var value = valueEnd < 0 ? tail : tail[..valueEnd];
            // Whatever follows the value becomes the new remainder, trimmed at the start, for the
            // next flag check.
            rest = valueEnd < 0 ? "" : tail[valueEnd..].TrimStart();
            if (flag == "--judge")
            {
                judge = SydeTor.Coding.Review.ModelPanelPick.Parse(value);
            }
            else
            {
                // Empty entries from input such as "a,,b" are dropped. OfType then removes any
                // entry that Parse returned as null.
                models = value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(SydeTor.Coding.Review.ModelPanelPick.Parse)
                    .OfType<SydeTor.Coding.Review.ModelPanelPick>()
                    .ToList();
            }
        }
        // A --models list that ended up empty is reported as null, the same as giving no list.
        return (rest, models is { Count: > 0 } ? models : null, judge);
    }

    /// <summary>Undo the newest restorable turn of this conversation, asking first.</summary>
    private async Task UndoLastTurnAsync()
    {
        // Needs both checkpoint storage and a restorable record for this conversation. Either
        // missing produces the same message.
        if (_runner.Checkpoints is null
            || _runner.LastUndoable(_conversationId) is not { } record)
        {
            Console.WriteLine("No turn in this conversation has file changes to undo.");
            return;
        }
        // The preview decides the path: only Ready and ConflictsPresent lead to a prompt. Any
        // other status just prints its summary.
        var preview = await _runner.PreviewUndoAsync(_conversationId, record).ConfigureAwait(false);
        switch (preview.Status)
        {
            case SydeTor.Coding.Checkpoints.TurnUndoStatus.Ready:
            case SydeTor.Coding.Checkpoints.TurnUndoStatus.ConflictsPresent:
                Console.WriteLine(preview.Summary);
                // Files the preview reports as already restored are left out of the list.
                foreach (var change in preview.Changes
                    .Where(f => !preview.AlreadyRestored.Contains(f.Path)))
                {
                    // A file the turn created is deleted, a file it deleted is restored, and
                    // anything else is reverted. The trailing spaces pad each verb to seven
                    // characters so the paths line up.
                    var how = change.Kind switch
                    {
                        SydeTor.Coding.Checkpoints.TurnFileChangeKind.Created => "delete ",
                        SydeTor.Coding.Checkpoints.TurnFileChangeKind.Deleted => "restore",
                        _ => "revert ",
                    };
                    Console.WriteLine($"  {how} {change.Path}{(preview.Conflicts.Contains(change.Path) ? "   (changed since this turn)" : "")}");
                }
                SydeTor.Coding.Checkpoints.TurnUndoConflictMode mode;
                // With no conflicts, only "y" in any case proceeds; Enter or anything else leaves
                // the files alone. Reading Console directly is possible here because the prompt's
                // background read was cleared when this command line arrived.
                if (preview.Conflicts.Count == 0)
                {
                    Console.Write("Undo these changes? [y/N] ");
                    var answer = Console.ReadLine()?.Trim();
                    if (!string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Nothing changed.");
                        return;
                    }
                    mode = SydeTor.Coding.Checkpoints.TurnUndoConflictMode.Fail;
                }
                else
                {
                    // With conflicts, "a" overwrites the changed files and "s" skips them. Any
                    // other answer, including an empty one, becomes Fail, which here cancels
                    // before UndoAsync is called.
                    Console.Write("[a] undo anyway (overwrite changed files)  [s] skip changed files  [c] cancel: ");
                    var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
                    mode = answer == "a"
                        ? SydeTor.Coding.Checkpoints.TurnUndoConflictMode.ForceOverwrite
                        : answer == "s"
                            ? SydeTor.Coding.Checkpoints.TurnUndoConflictMode.Skip
                            : SydeTor.Coding.Checkpoints.TurnUndoConflictMode.Fail;
                    if (mode == SydeTor.Coding.Checkpoints.TurnUndoConflictMode.Fail)
                    {
                        Console.WriteLine("Nothing changed.");
                        return;
                    }
                }
                var result = await _runner.UndoAsync(_conversationId, record, mode).ConfigureAwait(false);
                Console.WriteLine(result.Summary);
                foreach (var kept in result.Kept)
                {
                    Console.WriteLine($"  kept {kept}");
                }
                // The backup reference is shown only when the whole undo reports Undone.
                var backupRef = result.BackupRef;
                if (backupRef is not null && result.Status == SydeTor.Coding.Checkpoints.TurnUndoStatus.Undone)
                {
                    Console.WriteLine($"  (replaced content saved as {backupRef})");
                }
                // The record is marked undone only when the status is Undone or NothingToUndo and
                // no file was kept. Skipped conflicts leave the record in place for a later /undo.
                if (result.Status is SydeTor.Coding.Checkpoints.TurnUndoStatus.Undone
                    or SydeTor.Coding.Checkpoints.TurnUndoStatus.NothingToUndo
                    && result.Kept.Count == 0)
                {
                    _runner.MarkUndone(record.CheckpointId);
                }
                break;
            default:
                // Other preview statuses change nothing. A preview of NothingToUndo is marked
                // undone the same way a finished undo is.
                Console.WriteLine(preview.Summary);
                if (preview.Status == SydeTor.Coding.Checkpoints.TurnUndoStatus.NothingToUndo)
                {
                    _runner.MarkUndone(record.CheckpointId);
                }
                break;
        }
    }

    /// <summary>
    /// Runs on the console's cancel thread. With a turn running it cancels only that turn; at an
    /// idle prompt the first press shows a reminder and a second press within 5 seconds ends the
    /// loop. Every path sets e.Cancel, so the process itself never stops here.
    /// </summary>
    private void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
    {
        // Read once into a local, because the loop thread can set the field to null at any moment.
        var cts = _turnCts;
        if (cts is not null)
        {
            e.Cancel = true;
            // The turn's source can be disposed between that read and Cancel, because
            // RunMessageAsync clears the field in finally and disposes the source right after.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            return;
        }

        // Two Ctrl+C presses at the idle prompt also exit the session.
        if (DateTime.UtcNow - _lastIdleInterrupt < TimeSpan.FromSeconds(5))
        {
            _exitRequested = true;
            e.Cancel = true;
            Console.WriteLine();
            // Wakes ReadPromptLineAsync, which returns null and so ends the loop. TrySetResult
            // also copes with presses repeated after the signal is already set.
            _exitSignal.TrySetResult();
            return;
        }

        // The first press only reminds; a second press within 5s exits.
        _lastIdleInterrupt = DateTime.UtcNow;
        e.Cancel = true;
        Console.WriteLine();
        Console.WriteLine("(press Ctrl+C again or type /quit to exit)");
        // The background ReadLine is still waiting, so the prompt is printed again for it.
        Console.Write($"milevan ({_lane ?? "none"})> ");
    }

    /// <summary>Runs one user request, optionally overriding the lane for it via an <c>@lane</c> prefix.</summary>
    private async Task RunMessageAsync(string line)
    {
        var lane = _lane;
        var explicitLane = _explicitLane;
        var message = line;

        // A leading @path that names no lane but a file or folder of the workspace is a file mention (as the app
        // reads it): the turn attaches it.
        if (line.StartsWith('@') && !(FileMentions.LeadingReference(line) is { Length: > 0 } path
            && _orchestrator.ResolveLane(path) is null
            && Path.Combine(await CurrentRootAsync().ConfigureAwait(false), path) is var full && (File.Exists(full) || Directory.Exists(full))))
        {
            // The lane name runs from after '@' to the first space or tab. The message is the
            // trimmed rest, or empty when nothing follows.
            var split = line.IndexOfAny([' ', '\t']);
            var name = split < 0 ? line[1..] : line[1..split];
            message = split < 0 ? "" : line[(split + 1)..].Trim();

            // An unknown name gets the install offer. When the offer fails, or the lane is still
            // not configured afterwards, the message is dropped; the install path has already
            // printed why.
            if (_orchestrator.ResolveLane(name) is null
                && (!await TryInstallMissingCliLaneAsync(name).ConfigureAwait(false)
                    || _orchestrator.ResolveLane(name) is null))
            {
                return;
            }

            // "@codex" on its own prints usage and sends nothing.
            if (message.Length == 0)
            {
                Console.WriteLine($"Usage: @{name} <message>");
                return;
            }

            // Only this turn's lane changes; _lane and the prompt keep the current lane.
            lane = name;
            // The model override lives on the runner and persists, so it is cleared when a
            // different lane is named and kept when the same lane is named.
            if (!string.Equals(lane, _lane, StringComparison.OrdinalIgnoreCase))
            {
                _runner.ModelOverride = null;
            }
            explicitLane = true;
        }

        using var cts = new CancellationTokenSource();
        // Publishing the source lets Ctrl+C cancel exactly this turn.
        _turnCts = cts;
        try
        {
            await _runner.RunAsync(
                _conversationId,
                message,
                lane,
                cts.Token,
                explicitLane).ConfigureAwait(false);
            // Once the store has the session the flag stays true; the |= never sets it back to
            // false.
            _sessionKnown |= _runner.Sessions is { } sessions
                && await sessions.GetAsync(_conversationId).ConfigureAwait(false) is not null;
            // After the runner consumes an explicit selection, later turns follow the session's
            // saved selection again.
            if (_runner.LastSelectionConsumed)
            {
                _explicitLane = false;
            }
        }
        finally
        {
            // Runs before the using statement disposes the source, so the handler stops seeing it
            // first. A copy taken just before this point is the reason for the
            // ObjectDisposedException guard in the handler.
            _turnCts = null;
        }

        // Clears any pending idle press, so a press made before a long turn can't combine with one
        // after it to exit.
        _lastIdleInterrupt = DateTime.MinValue;
    }

    /// <returns>False when the command asked to quit the session.</returns>
    private async Task<bool> HandleCommandAsync(string line)
    {
        if (_secrets is not null && MileVan.Hosting.Secrets.SecretIntake.IsCommand(line))
        {
            await HandleSecretCommandAsync(line).ConfigureAwait(false);
            return true;
        }
        // Splits into at most three parts, and the third keeps the rest of the line. For example,
        // "/key openai sk abc" gives "/key", "openai" and "sk abc".
        var parts = line.Split([' ', '\t'], 3, StringSplitOptions.RemoveEmptyEntries);
        // Only the command word is lowercased; arguments keep their case.
        var command = parts[0].ToLowerInvariant();

        switch (command)
        {
            case "/quit" or "/exit" or "/q":
                return false;
            case "/help" or "/?":
                await PrintHelpAsync().ConfigureAwait(false);
                break;
            case "/lanes":
                PrintLanes();
                break;
            case "/greeting":
                Console.WriteLine("Hello! Tell me what you'd like to work on, or type /help to see the available commands.");
                break;
            // Without an argument this shows the lane. A configured lane becomes current, clears
            // the runner's model override and counts as explicit. An unknown name goes through the
            // CLI install offer, and the lane is set only if it then resolves.
            case "/lane":
                if (parts.Length < 2)
                {
                    Console.WriteLine($"Current lane: {_lane ?? "none"}");
                }
                else if (_orchestrator.ResolveLane(parts[1]) is { } resolved)
                {
                    _lane = resolved.Name;
                    _runner.ModelOverride = null;
                    _explicitLane = true;
                    Console.WriteLine($"Lane set to {resolved.Name} ({resolved.Provider}/{resolved.Model}).");
                }
                else if (await TryInstallMissingCliLaneAsync(parts[1]).ConfigureAwait(false)
                    && _orchestrator.ResolveLane(parts[1]) is { } installed)
                {
                    _lane = installed.Name;
                    _runner.ModelOverride = null;
                    _explicitLane = true;
                    Console.WriteLine($"Lane set to {installed.Name} ({installed.Provider}/{installed.Model}).");
                }
                break;
            case "/install":
                await HandleInstallCommandAsync(parts.Length >= 2 ? parts[1] : null).ConfigureAwait(false);
                break;
            case "/login":
                await HandleLoginCommandAsync(parts.Length >= 2 ? parts[1] : null).ConfigureAwait(false);
                break;
            // A dedicated token lets Ctrl+C stop probing the providers without ending the session.
            // The handler is removed in finally even when listing throws.
            case "/models":
                using (var cts = new CancellationTokenSource())
                {
                    void Cancel(object? _, ConsoleCancelEventArgs e)
                    {
                        e.Cancel = true;
                        cts.Cancel();
                    }
                    Console.CancelKeyPress += Cancel;
                    try
                    {
                        await ModelLister.PrintAsync(_registry, cts.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        Console.CancelKeyPress -= Cancel;
                    }
                }
                break;
            // Prints only whether each key is set, never the key values. The web search key is
            // checked in the vault, and only when a secret intake is present.
            case "/keys":
                foreach (var provider in KeyProviders)
                {
                    var set = await _keys.HasApiKeyAsync(provider).ConfigureAwait(false);
                    Console.WriteLine($"{provider,-12} {(set ? "set" : "missing")}");
                }
                if (_secrets is not null)
                {
                    var brave = await MileVan.Hosting.Web.MileVanWebSearch.IsConfiguredAsync(_secrets.Vault).ConfigureAwait(false);
                    Console.WriteLine($"{"Brave",-12} {(brave ? "set" : "missing")} (web search)");
                }
                break;
            case "/key":
                if (parts.Length < 2)
                {
                    Console.WriteLine("Usage: /key <provider> [value]   (providers: openai, anthropic, gemini, openrouter, deepseek, grok, huggingface, venice, brave (web search); omit the value to type it hidden)");
                    break;
                }
                // The Brave Search key is stored in the protected vault, not in settings.
                if (parts[1].ToLowerInvariant() is "brave" or "brave-search")
                {
                    if (_secrets is null)
                    {
                        Console.WriteLine("The vault is unavailable in this host.");
                        break;
                    }
                    // A value on the command line wins; otherwise the key is read hidden. An empty
                    // result saves nothing.
                    var inlineKey = parts.Length >= 3 ? parts[2].Trim() : ReadHidden("Brave Search API key: ");
                    if (inlineKey.Length == 0)
                    {
                        Console.WriteLine("No key entered.");
                        break;
                    }
                    await MileVan.Hosting.Web.MileVanWebSearch.SaveKeyAsync(_secrets.Vault, inlineKey).ConfigureAwait(false);
                    Console.WriteLine("Brave Search key saved in the protected vault. web.search is available now.");
                    break;
                }
                // Accepts the aliases listed in ResolveKeyProvider; anything else is reported as
                // unknown before any key is asked for.
                var keyProvider = ResolveKeyProvider(parts[1]);
                if (keyProvider is null)
                {
                    Console.WriteLine($"Unknown provider '{parts[1]}'.");
                    break;
                }
                // The inline value is the whole rest of the line, trimmed, so a value containing
                // spaces is kept whole.
                var keyValue = parts.Length >= 3 ? parts[2].Trim() : ReadHidden($"{keyProvider} API key: ");
                if (keyValue.Length == 0)
                {
                    Console.WriteLine("No key entered.");
                    break;
                }
                await _keys.SetApiKeyAsync(keyProvider, keyValue).ConfigureAwait(false);
                Console.WriteLine($"Key saved for {keyProvider} in the protected vault. Restart Lanverel Code (or add a lane in settings.json) to use it as a lane.");
                break;
            case "/import-passwords":
                if (_passwordImporter is null)
                {
                    Console.WriteLine("Password import is unavailable in this host.");
                    break;
                }
                if (parts.Length < 2)
                {
                    Console.WriteLine("Usage: /import-passwords <path-to-export.csv>   (Chrome, Edge, Firefox, Bitwarden, 1Password, LastPass exports)");
                    break;
                }
                // Takes the whole text after the command, trimmed, and strips surrounding quotes,
                // so a path with spaces survives. For example, /import-passwords "My
                // Exports/pw.csv" becomes My Exports/pw.csv, resolved against the task's working
                // folder.
                var rest = line[parts[0].Length..].Trim().Trim('"');
                var path = Path.IsPathFullyQualified(rest)
                    ? rest
                    : Path.GetFullPath(rest, await CurrentRootAsync().ConfigureAwait(false));
                var summary = await _passwordImporter.ImportFileAsync(path).ConfigureAwait(false);
                Console.WriteLine(summary.Describe());
                if (summary.Success && summary.Names.Count > 0)
                {
                    // Lists at most 20 login names; with 25 imported it prints 20 names and "(+5
                    // more)".
                    Console.WriteLine($"Logins: {string.Join(", ", summary.Names.Take(20))}{(summary.Names.Count > 20 ? $" (+{summary.Names.Count - 20} more)" : "")}");
                }
                break;
            case "/undo" or "/rewind":
                await UndoLastTurnAsync().ConfigureAwait(false);
                break;
            case "/compare" or "/review":
                // The raw text after the command is passed on, because ParseCompare needs flags
                // and question together.
                await RunPanelReviewAsync(line[parts[0].Length..].Trim()).ConfigureAwait(false);
                break;
            case "/clear" or "/new":
                // The new id is created before the switch. The callback below still sees the old
                // id in _conversationId, so the end hooks and the forget target the conversation
                // being left.
                var newConversationId = NewConversationId();
                // Reuse this instance's project root as the selection proof.
                await _runner.SelectTaskAsync(
                    newConversationId,
                    requireSaved: false,
                    projectRootProof: _projectRoot,
                    beforeDifferentSelection: async () =>
                    {
                        await RunSessionEndAsync("new").ConfigureAwait(false);
                        await _runner.ForgetConversationAsync(_conversationId).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                // Assigned only after SelectTaskAsync returns; a failed selection leaves the old
                // conversation current.
                _conversationId = newConversationId;
                // Lane choice, model override, pending context and plan approval belong to the old
                // conversation and are reset. The current lane itself is kept.
                _explicitLane = false;
                _sessionKnown = false;
                _runner.ModelOverride = null;
                _runner.PendingContext = null;
                _runner.ClearPlanApproval();
                Console.WriteLine("Started a new conversation.");
                await RunSessionStartAsync("new").ConfigureAwait(false);
                break;
            case "/sessions":
                await PrintSessionsAsync().ConfigureAwait(false);
                break;
            // The fork service comes from host services; without it the command only reports that
            // forking is unavailable.
            case "/fork":
                if (Services?.GetService(typeof(MileVan.Hosting.ConversationForkService))
                    is not MileVan.Hosting.ConversationForkService forks)
                {
                    Console.WriteLine("Conversation forking is unavailable in this host.");
                    break;
                }
                try
                {
                    await _runner.ReadSelectedWorkspaceAsync(_conversationId).ConfigureAwait(false);
                    var copy = await Task.Run(() => forks.ForkAsync(_conversationId)).ConfigureAwait(false);
                    // Unlike /new and /resume, the callback only runs the end hooks with "fork";
                    // the original conversation is not forgotten.
                    await _runner.SelectTaskAsync(
                        copy.Id,
                        beforeDifferentSelection: () => RunSessionEndAsync("fork"),
                        expected: copy).ConfigureAwait(false);
                    // The fork already exists in the store, so the session counts as known
                    // straight away.
                    _conversationId = copy.Id;
                    _explicitLane = false;
                    _sessionKnown = true;
                    _runner.ModelOverride = null;
                    _runner.PendingContext = null;
                    _runner.ClearPlanApproval();
                    Console.WriteLine($"Forked into session {copy.Id}. Working files are shared with the original chat.");
                    await RunSessionStartAsync("resume").ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"Could not fork: {exception.Message}");
                }
                break;
            case "/resume":
                if (parts.Length < 2)
                {
                    await PrintSessionsAsync().ConfigureAwait(false);
                    break;
                }
                await ResumeAsync(parts[1]).ConfigureAwait(false);
                break;
            // Only flips the runner's flag; the next turns read it.
            case "/plan":
                _runner.PlanMode = !_runner.PlanMode;
                Console.WriteLine(_runner.PlanMode
                    ? "Plan mode is on: the next turns investigate read-only and end with a plan. /approve implements it."
                    : "Plan mode is off.");
                break;
            case "/goal":
                await RunGoalCommandAsync(line[parts[0].Length..].Trim()).ConfigureAwait(false);
                break;
            // Needs plan mode on and a delivered plan. Plan mode is switched off before the fixed
            // implementation request is sent as an ordinary turn, so that turn is no longer
            // restricted by plan mode.
            case "/approve":
                if (!_runner.PlanMode)
                {
                    Console.WriteLine("Plan mode is off; there is no plan waiting for approval.");
                    break;
                }
                if (!_runner.PlanAwaitingApproval)
                {
                    Console.WriteLine("No plan has been delivered yet. Ask for one first (plan mode is on).");
                    break;
                }
                _runner.PlanMode = false;
                await RunMessageAsync("Plan approved. Implement the approved plan now, step by step, updating the task list as you go, and verify the result.").ConfigureAwait(false);
                break;
            case "/compact":
                // Only sets a flag on the runner; compaction happens at the start of the next
                // message.
                _runner.CompactNextTurn = true;
                Console.WriteLine("The next message will compact the conversation's working context first (API lanes; native CLIs manage their own context).");
                break;
            case "/budget":
            {
                // Returns true directly instead of breaking out, which gives the same loop
                // behaviour.
                if (_runner.Sessions is not { } budgets)
                {
                    Console.WriteLine("Task budget storage is unavailable.");
                    return true;
                }
                try
                {
                    if (!_sessionKnown)
                    {
                        await _runner.EnsureSelectedTaskAsync(_conversationId).ConfigureAwait(false);
                    }
                    var budget = await budgets.ReadBudgetAsync(_conversationId).ConfigureAwait(false);
                    // The account form takes "revision:attempt", where attempt is a GUID in N
                    // format, 32 hex digits with no hyphens. Anything else prints a hint instead
                    // of a guess.
                    if (parts.Length == 3 && parts[1].Equals("account", StringComparison.OrdinalIgnoreCase))
                    {
                        var charge = parts[2].Split(':');
                        if (charge.Length != 2
                            || !long.TryParse(charge[0], out var revision)
                            || !Guid.TryParseExact(charge[1], "N", out var attempt))
                        {
                            Console.WriteLine("Use the exact /budget account command shown for the outstanding charge.");
                            return true;
                        }
                        budget = await budgets.AccountUncertainAsync(
                            _conversationId, budget.RootTaskId, revision, attempt).ConfigureAwait(false);
                    }
                    else if (parts.Length > 1)
                    {
                        // Three parts that aren't the account form, such as "/budget 5 extra",
                        // print the usage.
                        if (parts.Length != 2)
                        {
                            Console.WriteLine("Usage: /budget <USD amount|off>");
                            return true;
                        }
                        decimal? limit = null;
                        if (!parts[1].Equals("off", StringComparison.OrdinalIgnoreCase))
                        {
                            // Accepts digits with a decimal point in invariant culture. "2.50"
                            // gives 2.50, while "-1" and "1,000" fail to parse. "off" (any case)
                            // removes the cap by passing null.
                            if (!decimal.TryParse(
                                    parts[1],
                                    System.Globalization.NumberStyles.AllowDecimalPoint,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var amount)
                                || amount < 0)
                            {
                                Console.WriteLine("Usage: /budget <USD amount|off>");
                                return true;
                            }
                            limit = amount;
                        }
                        // Passes the revision just read along with the root task id, so the change
                        // applies to the budget that was displayed.
                        budget = await budgets.SetBudgetAsync(
                            _conversationId, budget.RootTaskId, budget.Revision, limit).ConfigureAwait(false);
                    }
                    Console.WriteLine(
                        $"Provider USD cap {budget.LimitUsd?.ToString() ?? "off"}; committed {budget.CommittedUsd}; " +
                        $"held {budget.HeldUsd}; remaining {budget.RemainingUsd?.ToString() ?? "unlimited"}.");
                    Console.WriteLine("Scope: model requests from this computer, including local children and reviews. Existing remote peer jobs can continue with separate costs. A capped task cannot assign new remote work.");
                    if (budget.TaskId != budget.RootTaskId)
                    {
                        Console.WriteLine($"Inherited from root task {budget.RootTaskId}.");
                    }
                    if (budget.LimitUsd is null)
                    {
                        Console.WriteLine("Charges outside capped periods are unknown.");
                    }
                    if (budget.ConservativelyAccountedUsd > 0)
                    {
                        Console.WriteLine($"Committed includes {budget.ConservativelyAccountedUsd} USD accounted at the full ceiling.");
                    }
                    if (budget.HoldReason is not null)
                    {
                        Console.WriteLine(budget.HoldReason);
                    }
                    // Each uncertain charge prints with the exact account command to type, built
                    // from the current revision and the attempt's N-format id.
                    foreach (var uncertain in budget.UncertainCharges)
                    {
                        Console.WriteLine(
                            $"{uncertain.Provider}/{uncertain.Model} · {uncertain.CeilingUsd} USD held · " +
                            $"To account the full amount on the root task: /budget account {budget.Revision}:{uncertain.Attempt:N}");
                    }
                }
                catch (Exception exception) when (
                    exception is IOException or InvalidDataException or TimeoutException
                        or InvalidOperationException or UnauthorizedAccessException
                        or System.Text.Json.JsonException)
                {
                    Console.WriteLine($"Task budget unavailable: {exception.Message}");
                }
                return true;
            }
            case "/cost":
                await PrintCostAsync().ConfigureAwait(false);
                break;
            case "/status":
                await PrintStatusAsync().ConfigureAwait(false);
                break;
            case "/agents":
                PrintAgents();
                break;
            case "/mcp":
                PrintMcpServers();
                break;
            case "/export":
                await ExportAsync(parts.Length < 2 ? null : line[parts[0].Length..].Trim().Trim('"')).ConfigureAwait(false);
                break;
            case "/local-only":
            {
                if (_runner.Sessions is not { } settings)
                {
                    Console.WriteLine("Saved task settings are unavailable.");
                    break;
                }
                // More than one argument, or an argument other than lowercase "on" or "off",
                // prints the usage. "ON" is rejected.
                if (parts.Length > 2 || parts.Length == 2 && parts[1] is not ("on" or "off"))
                {
                    Console.WriteLine("Usage: /local-only [on|off]");
                    break;
                }
                try
                {
                    if (!_sessionKnown)
                    {
                        await _runner.EnsureSelectedTaskAsync(_conversationId).ConfigureAwait(false);
                    }
                    // A session that has disappeared raises InvalidOperationException, which the
                    // catch below prints as the message.
                    var current = await settings.GetAsync(
                        _conversationId).ConfigureAwait(false)
                        ?? throw new InvalidOperationException("This task was deleted. Start a new task.");
                    _sessionKnown = true;
                    // Without an argument the stored value is only shown. With one it is saved
                    // together with the destination revision just read.
                    var value = current.LocalInferenceOnly;
                    if (parts.Length == 2)
                    {
                        value = parts[1] == "on";
                        await settings.SetLocalInferenceOnlyAsync(
                            _conversationId, value, current.DestinationRevision).ConfigureAwait(false);
                    }
                    Console.WriteLine(value ? "Local inference only is on." : "Local inference only is off.");
                }
                catch (InvalidOperationException exception)
                {
                    Console.WriteLine(exception.Message);
                }
                break;
            }
            // This case is listed before the bare /model case so that an argument is always seen.
            // "auto" or "none" clears the override, and any other id is saved as the model for the
            // effective lane.
            case "/model" when parts.Length >= 2:
                if (string.Equals(parts[1], "auto", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(parts[1], "none", StringComparison.OrdinalIgnoreCase))
                {
                    if (await SelectModelAsync(null).ConfigureAwait(false))
                    {
                        Console.WriteLine("Model override cleared.");
                    }
                    break;
                }
                if (await SelectModelAsync(parts[1].Trim()).ConfigureAwait(false))
                {
                    Console.WriteLine($"Model set to {_runner.ModelOverride} for lane {_lane ?? "none"} (the lane's provider stays).");
                }
                break;
            case "/model":
                await PrintModelAsync().ConfigureAwait(false);
                break;
            // Without an argument it shows the current mode. Non-Auto modes make the runner skip
            // native CLI lanes, as the confirmation text says.
            case "/mode":
            {
                if (parts.Length < 2)
                {
                    Console.WriteLine($"Permission mode: {SydeTor.Coding.Permissions.CodingPermissionPolicy.Name(_runner.PermissionMode)}. Usage: /mode auto|ask-risky|ask");
                    break;
                }
                if (!SydeTor.Coding.Permissions.CodingPermissionPolicy.TryParse(parts[1], out var mode))
                {
                    Console.WriteLine($"Unknown mode '{parts[1]}'. Use auto, ask-risky or ask.");
                    break;
                }
                _runner.PermissionMode = mode;
                Console.WriteLine($"Permission mode set to {SydeTor.Coding.Permissions.CodingPermissionPolicy.Name(mode)}." +
                    (mode == SydeTor.Coding.Permissions.CodingPermissionMode.Auto
                        ? ""
                        : " Native CLI lanes are skipped while a mode asks."));
                break;
            }
            case "/init":
                // One ordinary turn: the agent reads the project and writes the
                // file itself with its file tools. Existing instructions are read
                // first and improved rather than replaced.
                await RunMessageAsync(
                    "Set up this repository's agent instructions. First look for an existing AGENTS.md or " +
                    "CLAUDE.md at the repository root and read it; if one exists, improve it rather than " +
                    "replacing it, keeping every existing rule. Then examine the repository (README, build " +
                    "files, project layout, test projects, scripts, CI configuration) and write a concise " +
                    "AGENTS.md at the root that tells a coding agent: what the project is and how it is laid out; " +
                    "the exact commands to build, run and test (and which test lanes matter); code style and " +
                    "conventions that are not obvious from the code; where configuration and secrets come from, " +
                    "without recording any secret; and the rules an agent must follow before committing. Keep " +
                    "it under about 150 lines, use headings and bullet lists, state only what you verified in " +
                    "the repository, and do not invent commands. If CLAUDE.md exists and AGENTS.md does not, " +
                    "create AGENTS.md and leave CLAUDE.md as a one-line pointer to it only if you were asked to; " +
                    "otherwise do not touch CLAUDE.md. Finish by listing what you wrote and anything you could " +
                    "not verify.").ConfigureAwait(false);
                break;
            // Without a session store the command does nothing and prints nothing. Otherwise the
            // task is made sure to exist, reassessment is requested, and the explicit lane flag is
            // cleared so the saved selection can apply again.
            case "/auto":
            {
                if (_runner.Sessions is not { } reassessment)
                {
                    break;
                }
                await _runner.EnsureSelectedTaskAsync(_conversationId).ConfigureAwait(false);
                await reassessment.RequestReassessmentAsync(_conversationId);
                _explicitLane = false;
                Console.WriteLine("Automatic selection will reassess the next prompt when enabled in Settings.");
                break;
            }
            // Passing false prints the state even when nothing is pending, and still asks when
            // approval is needed.
            case "/hooks":
                await OfferRepositoryHooksAsync(onlyWhenPending: false).ConfigureAwait(false);
                break;
            case "/permissions":
                await OfferRepositoryPermissionsAsync(onlyWhenPending: false).ConfigureAwait(false);
                break;
            // Custom commands are discovered again on every unknown command, from the working
            // folder and the data folder, and looked up by name without the slash. The command's
            // arguments are expanded into its template and run as an ordinary turn.
            default:
                if (await CustomCommandsAsync().ConfigureAwait(false)
                    is var discovered
                    && SydeTor.Coding.Extensions.CustomCommandCatalog.Find(
                        discovered, command[1..]) is { } custom)
                {
                    var arguments = line.Length > parts[0].Length
                        ? line[parts[0].Length..].Trim()
                        : "";
                    await RunMessageAsync(
                        SydeTor.Coding.Extensions.CustomCommandExpander.Expand(
                            custom, arguments)).ConfigureAwait(false);
                    break;
                }

                // A command that isn't found is reported and recorded for self-improvement along
                // with the built-in command names. The reporter may be null when the host has
                // none.
                Console.WriteLine($"Unknown command '{parts[0]}'. Type /help.");
                MileVan.Hosting.Improvement.SelfImprovementCapture.UnknownCommand(
                    Services?.GetService(typeof(SydeTor.Coding.SelfImprovement.SelfImprovementReporter))
                        as SydeTor.Coding.SelfImprovement.SelfImprovementReporter,
                    line,
                    BuiltInCommands.Select(command => command.TrimStart('/')),
                    _conversationId);
                break;
        }
        return true;
    }

    /// <summary>Starts, inspects or controls a durable goal.</summary>
    private async Task RunGoalCommandAsync(string arguments)
    {
        var command = CodingGoalCommand.Parse(arguments);
        if (command.Kind == CodingGoalCommandKind.Invalid)
        {
            Console.WriteLine(command.Error);
            Console.WriteLine("/goal <objective> starts a goal. Use /goal status, /goal pause, /goal resume, or /goal cancel. Use /goal start <objective> when the objective begins with a command word.");
            return;
        }
        // Status, pause and cancel still work in plan mode; only Start and Resume are blocked.
        if (_runner.PlanMode
            && command.Kind is CodingGoalCommandKind.Start or CodingGoalCommandKind.Resume)
        {
            Console.WriteLine("Turn off plan mode with /plan before starting or resuming a goal.");
            return;
        }

        using var cts = new CancellationTokenSource();
        _turnCts = cts;
        try
        {
            // Runs on the current lane, permission mode and model override. A true result clears
            // the explicit lane and updates _sessionKnown the same way a normal turn does.
            if (await _runner.RunGoalAsync(
                command, _conversationId, _lane, _runner.PermissionMode, null,
                model: _runner.ModelOverride, ct: cts.Token,
                explicitLane: _explicitLane).ConfigureAwait(false))
            {
                _explicitLane = false;
                _sessionKnown |= _runner.Sessions is { } sessions
                    && await sessions.GetAsync(_conversationId).ConfigureAwait(false) is not null;
            }
        }
        finally
        {
            _turnCts = null;
        }
        _lastIdleInterrupt = DateTime.MinValue;
    }

    /// <summary>
    /// Only top-level sessions (no parent) of this project root, newest first, at most 15.
    /// /sessions numbers and /resume &lt;n&gt; both index into this same list.
    /// </summary>
    private async Task<IReadOnlyList<MileVan.Hosting.WorkspaceSessionInfo>> RecentSessionsAsync()
    {
        if (_runner.Sessions is not { } sessions)
        {
            return Array.Empty<MileVan.Hosting.WorkspaceSessionInfo>();
        }
        return (await sessions.ListAsync(_projectRoot).ConfigureAwait(false))
            .Where(s => s.ParentSessionId is null)
            .OrderByDescending(s => s.LastActivityUtc)
            .Take(15)
            .ToList();
    }

    /// <summary>
    /// Marks the current session with '*', shows at most 8 characters of each id, and cuts titles
    /// to 60 characters.
    /// </summary>
    private async Task PrintSessionsAsync()
    {
        var sessions = await RecentSessionsAsync().ConfigureAwait(false);
        if (sessions.Count == 0)
        {
            Console.WriteLine("No saved sessions for this repository yet. Sessions are saved as you work.");
            return;
        }
        Console.WriteLine("Recent sessions (newest first); /resume <n> or /resume <id>:");
        for (var i = 0; i < sessions.Count; i++)
        {
            var session = sessions[i];
            var marker = session.Id == _conversationId ? "*" : " ";
            Console.WriteLine($"{marker}{i + 1,3}. {session.Id[..Math.Min(8, session.Id.Length)]}  " +
                $"{session.LastActivityUtc.ToLocalTime():yyyy-MM-dd HH:mm}  {Truncate(session.Title, 60)}" +
                $"{(session.Temporary ? "  (temporary)" : "")}");
        }
    }

    /// <summary>
    /// A number from 1 to the list length picks from the recent list. Anything else, including an
    /// out-of-range number such as 20 with 15 sessions, is treated as an id prefix matched
    /// case-insensitively across every listed session, child sessions included.
    /// </summary>
    private async Task ResumeAsync(string selector)
    {
        var sessions = await RecentSessionsAsync().ConfigureAwait(false);
        MileVan.Hosting.WorkspaceSessionInfo? target = null;
        if (int.TryParse(selector, out var index) && index >= 1 && index <= sessions.Count)
        {
            target = sessions[index - 1];
        }
        else
        {
            var all = _runner.Sessions is { } list
                ? await list.ListAsync(_projectRoot).ConfigureAwait(false)
                : Array.Empty<MileVan.Hosting.WorkspaceSessionInfo>();
            var matches = all.Where(s => s.Id.StartsWith(selector, StringComparison.OrdinalIgnoreCase)).ToList();
            // Exactly one match resumes it, several matches ask for more of the id, and no match
            // falls through to the not-found message.
            if (matches.Count == 1)
            {
                target = matches[0];
            }
            else if (matches.Count > 1)
            {
                Console.WriteLine($"'{selector}' matches {matches.Count} sessions; give more of the id.");
                return;
            }
        }
        if (target is null)
        {
            Console.WriteLine($"No session '{selector}'. /sessions lists them.");
            return;
        }
        if (target.Id == _conversationId)
        {
            Console.WriteLine("That is the current session.");
            return;
        }
        // End the old session and forget its conversation before switching.
        await _runner.SelectTaskAsync(
            target.Id,
            beforeDifferentSelection: async () =>
            {
                await RunSessionEndAsync("resume").ConfigureAwait(false);
                await _runner.ForgetConversationAsync(_conversationId).ConfigureAwait(false);
            },
            expected: target).ConfigureAwait(false);
        // Cleared only after the selection succeeds, together with the other per-conversation
        // state below.
        _runner.PendingContext = null;
        _conversationId = target.Id;
        _explicitLane = false;
        _sessionKnown = true;
        _runner.ModelOverride = null;
        _runner.ClearPlanApproval();
        // The saved lane is adopted only when it still resolves; otherwise the current lane stays.
        if (target.LaneName is { } lane && _orchestrator.ResolveLane(lane) is not null)
        {
            _lane = lane;
        }
        Console.WriteLine($"Resumed session {target.Id[..Math.Min(8, target.Id.Length)]} " +
            $"\"{target.Title}\" (last activity {target.LastActivityUtc.ToLocalTime():g}). " +
            "The earlier transcript is restored for the next message.");
        if (target.Temporary)
        {
            Console.WriteLine("This session is temporary: memory is off for it.");
        }
        await RunSessionStartAsync("resume").ConfigureAwait(false);
    }

    private async Task PrintCostAsync()
    {
        // Process totals come from the runner. Cost is shown only when reported, to four decimal
        // places.
        var sessionCost = _runner.SessionTokens is { } tokens
            ? $"This process: {tokens:N0} reported tokens" +
                (_runner.SessionCostUsd is { } cost ? $", ${cost:0.0000} reported cost" : ", no cost reported") +
                "."
            : "This process: no provider usage reported yet (subscription CLIs do not always report).";
        Console.WriteLine(sessionCost);
        if (Services?.GetService(typeof(SydeTor.Abstractions.LlmRouting.ILlmUsageTracker))
            is not SydeTor.Abstractions.LlmRouting.ILlmUsageTracker tracker)
        {
            return;
        }
        try
        {
            // "Today" starts at UTC midnight, not local midnight.
            var today = await tracker.GetCostSummaryAsync(
                startDate: DateTime.UtcNow.Date).ConfigureAwait(false);
            var all = await tracker.GetCostSummaryAsync().ConfigureAwait(false);
            Console.WriteLine($"Tracked API usage today: {today.TotalRequests:N0} requests, {today.TotalTokens:N0} tokens, {FormatCost(today.TotalCost)}.");
            Console.WriteLine($"Tracked API usage overall: {all.TotalRequests:N0} requests, {all.TotalTokens:N0} tokens, {FormatCost(all.TotalCost)}.");
            // Lists the five models with the most tokens, leaving out blank model names. Cost is
            // appended only when it is above zero.
            foreach (var (model, modelTokens) in all.TokensByModel
                .Where(kv => kv.Key.Length > 0)
                .OrderByDescending(kv => kv.Value)
                .Take(5))
            {
                var modelCost = all.CostByModel.GetValueOrDefault(model);
                Console.WriteLine($"  {model,-40} {modelTokens,12:N0} tokens{(modelCost > 0 ? $"  ${modelCost:0.0000}" : "")}");
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine($"Usage history is unavailable: {exception.Message}");
        }
    }

    /// <summary>
    /// Throws through CurrentRootAsync when the working folder is gone, and the loop's command
    /// catch prints that.
    /// </summary>
    private async Task PrintStatusAsync()
    {
        var info = _runner.Sessions is { } catalog
            ? await catalog.GetAsync(_conversationId).ConfigureAwait(false)
            : null;
        Console.WriteLine($"Repository:  {await CurrentRootAsync().ConfigureAwait(false)}");
        Console.WriteLine($"Session:     {_conversationId}" + (info is null ? " (not saved yet)" : $"  \"{info.Title}\""));
        Console.WriteLine($"Lane:        {_lane ?? "none"}" +
            (_runner.ModelOverride is { } model ? $"  model {model}" : ""));
        Console.WriteLine($"Permissions: {SydeTor.Coding.Permissions.CodingPermissionPolicy.Name(_runner.PermissionMode)}");
        Console.WriteLine($"Plan mode:   {(_runner.PlanMode
            ? (_runner.PlanAwaitingApproval ? "on (plan delivered; /approve)" : "on")
            : "off")}");
        Console.WriteLine($"Memory:      {(await _runner.IsTemporaryAsync(_conversationId).ConfigureAwait(false) ? "off (temporary)" : "on")}");
        Console.WriteLine($"Usage:       {(_runner.SessionTokens is { } used ? $"{used:N0} reported tokens" : "no usage reported")}" +
            (_runner.SessionCostUsd is { } cost ? $", ${cost:0.0000}" : ""));
        if (_runner.CompactNextTurn)
        {
            Console.WriteLine("Next turn:   compacts the working context first");
        }
        // Passes true, as PrintAgents does, so agents started by helpers are counted too. Agents
        // in a terminal state count as finished and the rest as working.
        var children = _runner.Agents?.Team.Children(_conversationId, true) ?? Array.Empty<SydeTor.Coding.Agents.AgentRecord>();
        if (children.Count > 0)
        {
            Console.WriteLine($"Agents:      {children.Count(a => !a.IsTerminal)} working, {children.Count(a => a.IsTerminal)} finished (/agents)");
        }
    }

    /// <summary>
    /// The agents this session has started, with state and what each did.
    /// </summary>
    private void PrintAgents()
    {
        if (_runner.Agents is not { } host)
        {
            Console.WriteLine("Agents are unavailable in this host.");
            return;
        }
        // Everything this session started, not just direct children: helpers
        // run their own helpers.
        var agents = host.Team.Children(_conversationId, true);
        if (agents.Count == 0)
        {
            Console.WriteLine("This session has started no agents.");
            return;
        }
        // Starts at indent 0; PrintAgentRows recurses for each agent's own children.
        PrintAgentRows(agents, 0, host);
    }

    /// <summary>
    /// Prints one row per agent, then calls itself with that agent's children one level deeper, two
    /// spaces per level. An agent that is still running is timed up to now, and one that never
    /// started shows 0s. Its current activity is shown only while it is not terminal.
    /// </summary>
    private static void PrintAgentRows(
        IReadOnlyList<SydeTor.Coding.Agents.AgentRecord> agents,
        int indent,
        MileVan.Hosting.Agents.MileVanAgentHost host)
    {
        foreach (var agent in agents)
        {
            var took = agent.StartedUtc is { } started
                ? (agent.FinishedUtc ?? DateTime.UtcNow) - started
                : TimeSpan.Zero;
            Console.WriteLine(
                $"{new string(' ', indent * 2)}{agent.Id[..Math.Min(8, agent.Id.Length)]}  " +
                $"{agent.State.ToString().ToLowerInvariant(),-11} {Truncate(agent.Title, 50)}" +
                $"{(agent.Agent is { } personality ? $"  [{personality}]" : "")}" +
                $"{(agent.Lane is { } lane ? $"  {lane}" : "")}" +
                $"  {took.TotalSeconds:0}s, {agent.ToolCalls} tools" +
                $"{(agent.Activity is { } activity && !agent.IsTerminal ? $"  {activity}" : "")}" +
                $"{(agent.Worktree is { } worktree ? $"  worktree {worktree.Branch}" : "")}");
            PrintAgentRows(host.Team.Children(agent.Id, true), indent + 1, host);
        }
    }

    /// <summary>Show what reaches native CLI helpers and the loop bridge.</summary>
    private void PrintMcpServers()
    {
        // The server list file sits in the data folder, so there is nothing to read without it.
        if (DataPaths is null)
        {
            Console.WriteLine("MCP servers are unavailable in this host.");
            return;
        }
        // The file is read fresh on every call; entries that couldn't be used are listed
        // afterwards as skipped.
        var file = new MileVan.Hosting.Mcp.ExternalMcpServersFile(DataPaths);
        var snapshot = file.Read();
        Console.WriteLine($"External MCP servers ({file.Path}):");
        if (snapshot.Servers.Count == 0)
        {
            Console.WriteLine("  none configured (Settings > Connected data in the desktop app, or edit the file)");
        }
        foreach (var server in snapshot.Servers)
        {
            // URL servers show as http. The others show as stdio with their launch command and
            // arguments, and trailing space is trimmed when there are no arguments.
            var shape = server.Url is not null
                ? $"http {server.Url}"
                : $"stdio {server.Launch?.Command} {string.Join(' ', server.Launch?.Arguments ?? [])}".TrimEnd();
            Console.WriteLine($"  {server.Name,-20} {shape}{(server.Trusted ? "  trusted" : "")}{(server.Required ? "  required" : "")}{(server.BearerTokenReference is null ? "" : "  (bearer from vault)")}");
        }
        foreach (var problem in snapshot.Problems)
        {
            Console.WriteLine($"  skipped: {problem}");
        }
        // The native tool bridge line appears only when coding options with a native agents
        // section are registered.
        if (Services?.GetService(typeof(Microsoft.Extensions.Options.IOptions<SydeTor.Coding.CodingOptions>))
                as Microsoft.Extensions.Options.IOptions<SydeTor.Coding.CodingOptions> is { } codingOptions
            && codingOptions.Value.NativeAgents is { } native)
        {
            Console.WriteLine(
                native.McpServer is { IsConfigured: true }
                    ? "Host tool bridge for native CLIs: available (milevan --mcp-server)."
                    : $"Host tool bridge for native CLIs: unavailable{(native.McpServerUnavailableReason is { } reason ? $" ({reason})" : "")}.");
        }
    }

    private async Task ExportAsync(string? path)
    {
        // A blank path becomes null and is then passed on as an empty string, which selects the
        // default file in the working folder.
        path = string.IsNullOrWhiteSpace(path) ? null : path;
        var exporter = (
            Services?.GetService(
                typeof(SydeTor.Agent.ToolUseEngine.IAgentSessionStore))
        ) as SydeTor.Agent.ToolUseEngine.IAgentSessionStore;
        // Both the session catalog and the transcript store are required; either one missing makes
        // export unavailable.
        if (Services?.GetService(typeof(MileVan.Hosting.WorkspaceSessionCatalog))
                is not MileVan.Hosting.WorkspaceSessionCatalog catalog || exporter is null)
        {
            Console.WriteLine("Export is unavailable in this host.");
            return;
        }
        var info = await catalog.GetAsync(
            _conversationId).ConfigureAwait(false);
        if (info is null)
        {
            Console.WriteLine("This session has nothing to export yet.");
            return;
        }
        // With no path given, the default file in the working folder is used. A relative path is
        // resolved against the task's working folder.
        try
        {
            // The workspace reader is passed as a callback so the export can look up the working
            // folder again itself. A null result means the transcript had no messages.
            var result = await MileVan.Hosting.SessionTranscriptExport.WriteAsync(
                    catalog, exporter, _conversationId, path ?? "", await CurrentRootAsync().ConfigureAwait(false),
                    ct => _runner.ReadSelectedWorkspaceAsync(_conversationId, ct)!)
                .ConfigureAwait(false);
            Console.WriteLine(result is null ? "This session has nothing to export yet." : $"Saved {result.MessageCount} message(s) to {result.Path}");
        }
        catch (Exception exception)
        {
            Console.WriteLine($"Could not export: {exception.Message}");
        }
    }

    /// <summary>
    /// Newlines become spaces before trimming. A result longer than max keeps max-1 characters plus
    /// an ellipsis, so a 70-character title with max 60 comes out as exactly 60 characters.
    /// </summary>
    private static string Truncate(string text, int max)
    {
        text = text.Replace('\n', ' ').Trim();
        return text.Length > max ? text[..(max - 1)] + "…" : text;
    }

    private async Task HandleSecretCommandAsync(string line)
    {
        // /secret without a value: ask for it, hidden, on its own prompt.
        // The value never has to be typed where the transcript records it.
        var outcome = await _secrets!.HandleCommandAsync(line).ConfigureAwait(false);
        // A name without a value triggers a hidden read. An empty value saves nothing, and
        // otherwise the value is stored with the optional site limit from the command.
        if (outcome.PromptForValueName is { } name)
        {
            var value = ReadHidden($"Value for {name}: ");
            if (value.Length == 0)
            {
                Console.WriteLine("Nothing saved.");
                return;
            }
            await _secrets.StoreAsync(
                name, value, site: outcome.PromptForValueSite).ConfigureAwait(false);
            Console.WriteLine(
                MileVan.Hosting.Secrets.SecretIntake.SavedMessage(name, outcome.PromptForValueSite));
        }
        else if (outcome.Message is not null)
        {
            Console.WriteLine(outcome.Message);
        }
    }

    /// <summary>
    /// Read hidden input. A redirected stdin is not a console, so reading a
    /// key would throw; fall back to a plain line in that case (scripted
    /// setup, tests).
    /// </summary>
    private static string ReadHidden(string prompt)
    {
        // The prompt is written before the redirect check, so scripted input sees it too.
        Console.Write(prompt);
        if (Console.IsInputRedirected)
        {
            return Console.ReadLine()?.Trim() ?? "";
        }
        var input = new StringBuilder();
        while (true)
        {
            // intercept: true keeps the key from being echoed. Backspace removes the last
            // character, keys without a character such as arrows are ignored, and Enter ends the
            // input.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }
            if (key.Key == ConsoleKey.Backspace)
            {
                if (input.Length > 0) input.Length--;
            }
            else if (key.KeyChar != '\0')
            {
                input.Append(key.KeyChar);
            }
        }
        Console.WriteLine();
        // The value is trimmed, so leading and trailing spaces typed into a key are dropped.
        return input.ToString().Trim();
    }

    /// <summary>
    /// The spellings here match the names ResolveKeyProvider returns, so /keys checks the same
    /// names that /key saves under.
    /// </summary>
    private static readonly string[] KeyProviders =
        ["OpenAI", "Claude", "Gemini", "OpenRouter", "DeepSeek", "Grok", "HuggingFace", "Venice"];

    /// <summary>
    /// Matching ignores case: "xai" and "Grok" both give "Grok", and "hf" gives "HuggingFace".
    /// Unknown input gives null.
    /// </summary>
    private static string? ResolveKeyProvider(string input) => input.ToLowerInvariant() switch
    {
        "openai" => "OpenAI",
        "claude" or "anthropic" => "Claude",
        "gemini" or "google" => "Gemini",
        "openrouter" => "OpenRouter",
        "deepseek" => "DeepSeek",
        "grok" or "xai" => "Grok",
        "huggingface" or "hf" => "HuggingFace",
        "venice" => "Venice",
        _ => null
    };

    private void PrintLanes()
    {
        if (_orchestrator.Lanes.Count == 0)
        {
            Console.WriteLine("No lanes configured.");
            return;
        }
        // Lanes are printed in priority order. The current lane is marked by a case-insensitive
        // name match.
        foreach (var lane in _orchestrator.Lanes.OrderBy(l => l.Priority))
        {
            var marker = string.Equals(lane.Name, _lane, StringComparison.OrdinalIgnoreCase) ? "*" : " ";
            Console.WriteLine($"{marker} {lane.Name,-12} {lane.Provider}/{lane.Model}  (priority {lane.Priority})");
        }
    }

    /// <summary>
    /// Looks in the working folder and the data folder, when one exists, and passes the built-in
    /// names along. It throws like CurrentRootAsync when the working folder is gone.
    /// </summary>
    private async Task<IReadOnlyList<SydeTor.Coding.Extensions.CustomCommand>> CustomCommandsAsync() =>
        SydeTor.Coding.Extensions.CustomCommandCatalog.Discover(
            await CurrentRootAsync().ConfigureAwait(false), DataPaths?.RootDirectory, BuiltInCommands);

    /// <summary>
    /// Shows the repository's hooks and lets the person allow them or keep
    /// them off. Recording an approval is the only write this command makes.
    /// </summary>
    private async Task OfferRepositoryHooksAsync(bool onlyWhenPending)
    {
        if (Services?.GetService(typeof(SydeTor.Coding.Extensions.ICodingHookSource))
            is not SydeTor.Coding.Extensions.ICodingHookSource source
            || Services.GetService(typeof(SydeTor.Coding.Extensions.ICodingHookApprovalStore))
            is not SydeTor.Coding.Extensions.ICodingHookApprovalStore approvals)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine("Hooks are unavailable in this host.");
            }
            return;
        }
        var root = await CurrentRootAsync().ConfigureAwait(false);
        var inspection = await source.InspectRepositoryAsync(root).ConfigureAwait(false);
        if (inspection is null || !inspection.Exists)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine("This repository has no .milevan/hooks.json. User hooks live in settings.json under Coding:Hooks.");
            }
            return;
        }
        if (inspection.Problem is not null)
        {
            Console.WriteLine($"Repository hooks are off: {inspection.Problem}");
            return;
        }
        if (inspection.Approved)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine($"Repository hooks are allowed ({inspection.Hooks.Count}). Edit the file and they need approval again.");
            }
            return;
        }
        if (inspection.Hooks.Count == 0)
        {
            return;
        }
        Console.WriteLine($"{MileVan.Hosting.Extensions.MileVanExtensions.DescribeApprovalRequest(inspection)} [y/N] ");
        if (Console.IsInputRedirected)
        {
            Console.WriteLine("(not allowed: no interactive answer)");
            return;
        }
        var answer = Console.ReadLine()?.Trim();
        if (string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase)
            || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
        {
            // Looks up the working folder again, throwing if it has gone, before the approval is
            // recorded against the root read earlier.
            await CurrentRootAsync().ConfigureAwait(false);
            await approvals.ApproveAsync(root, inspection.Sha256).ConfigureAwait(false);
            Console.WriteLine("Repository hooks allowed for this content. Any change to the file asks again.");
        }
        else
        {
            Console.WriteLine("Repository hooks stay off. Type /hooks to decide later.");
        }
    }

    /// <summary>
    /// Shows the repository's <c>.milevan/settings.json</c> /
    /// <c>.claude/settings.json</c> permission rules and, when there are allow
    /// rules the person has not approved, asks to apply them.
    /// </summary>
    private async Task OfferRepositoryPermissionsAsync(bool onlyWhenPending)
    {
        if (Services is null)
        {
            if (!onlyWhenPending) Console.WriteLine("Repository permission rules are unavailable in this host.");
            return;
        }
        var root = await CurrentRootAsync().ConfigureAwait(false);
        var inspection = await MileVan.Hosting.MileVanPermissions
            .InspectRepositoryAsync(Services, root).ConfigureAwait(false);
        if (!inspection.Exists)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine("This repository has no .milevan/settings.json or .claude/settings.json with permission rules. Your own rules live in settings.json under Coding:Permissions.");
            }
            return;
        }
        foreach (var problem in inspection.Problems)
        {
            Console.WriteLine($"Repository permission rules skipped: {problem}");
        }
        if (!onlyWhenPending)
        {
            Console.WriteLine($"Repository deny rules (always applied): {(inspection.Deny.Count == 0 ? "none" : string.Join(", ", inspection.Deny))}");
            Console.WriteLine($"Repository allow rules: {(inspection.Allow.Count == 0 ? "none" : string.Join(", ", inspection.Allow))}" +
                (inspection.Allow.Count == 0 ? "" : inspection.Approved ? " (allowed; edit the files and they need approval again)" : " (not allowed)"));
        }
        if (!inspection.NeedsApproval)
        {
            return;
        }
        Console.WriteLine($"{MileVan.Hosting.MileVanPermissions.DescribeApprovalRequest(inspection)} [y/N] ");
        if (Console.IsInputRedirected)
        {
            Console.WriteLine("(not allowed: no interactive answer)");
            return;
        }
        var answer = Console.ReadLine()?.Trim();
        // The approval store is looked up only after the answer is read. Without one, the allow
        // rules stay off whatever the answer was.
        if (Services.GetService(typeof(SydeTor.Coding.Permissions.ICodingRepositorySettingsApprovalStore))
            is not SydeTor.Coding.Permissions.ICodingRepositorySettingsApprovalStore approvals)
        {
            Console.WriteLine("This host does not store repository permission approvals, so the allow rules stay off.");
            return;
        }
        if (string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase)
            || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
        {
            // Looks up the working folder again, throwing if it has gone, before the approval is
            // recorded.
            await CurrentRootAsync().ConfigureAwait(false);
            await approvals.ApproveAsync(root, inspection.Sha256).ConfigureAwait(false);
            Console.WriteLine("Repository allow rules apply from the next message. Any change to the files asks again.");
        }
        else
        {
            Console.WriteLine("Repository allow rules stay off (deny rules still apply). Type /permissions to decide later.");
        }
    }

    /// <summary>
    /// Shows the model the next turn uses for the current lane, preferring the
    /// session's saved selection unless a lane was chosen explicitly.
    /// </summary>
    private async Task PrintModelAsync()
    {
        MileVan.Hosting.WorkspaceSessionInfo? info;
        try
        {
            info = _runner.Decisions is { } decisions
                ? await decisions.RestoreSelectionAsync(
                    _conversationId).ConfigureAwait(false)
                : _runner.Sessions is { } sessions
                    ? await sessions.GetAsync(
                        _conversationId).ConfigureAwait(false)
                    : null;
        }
        catch (InvalidOperationException)
        {
            Console.WriteLine("This session changed or is unavailable. Use /resume to reopen it or /new to start again.");
            return;
        }
        // No record while the session is known means it was deleted, which is different from a
        // session not yet saved.
        if (info is null && _sessionKnown)
        {
            Console.WriteLine("This session is unavailable. Use /new before choosing a model.");
            return;
        }
        var lane = _explicitLane
            ? _lane
            : info?.Selection?.Route ?? info?.LaneName ?? _lane;
        if (_orchestrator.ResolveLane(lane) is not { } resolved)
        {
            Console.WriteLine($"Lane '{lane}' is unavailable. Use /lanes, then /lane <name>.");
            return;
        }
        var model = _explicitLane
            ? _runner.ModelOverride ?? resolved.Model
            : info?.Selection?.Model ??
                info?.ModelChoices?.GetValueOrDefault(resolved.Name) ?? resolved.Model;
        Console.WriteLine($"Current model: {model} for lane {resolved.Name} ({resolved.Provider}). Usage: /model <id> or /model auto");
    }

    /// <summary>
    /// With a session store, the choice is written into the saved selection, guarded by the
    /// selection's revision. A concurrent change makes the write fail and asks the person to choose
    /// again. A null model saves the lane's configured model and clears the override. Without a
    /// store, the override only becomes explicit for the next turns.
    /// </summary>
    private async Task<bool> SelectModelAsync(string? model)
    {
        if (_runner.Sessions is { } store)
        {
            var current = await store.GetAsync(_conversationId).ConfigureAwait(false);
            // A session that hasn't been saved yet is created through the runner once and then
            // read again. A session known before but now missing is not recreated.
            if (current is null && !_sessionKnown)
            {
                await _runner.EnsureSelectedTaskAsync(_conversationId).ConfigureAwait(false);
                current = await store.GetAsync(_conversationId).ConfigureAwait(false);
            }
            if (current is null)
            {
                Console.WriteLine("This session is unavailable. Use /new before choosing a model.");
                return false;
            }
            _sessionKnown = true;
            var selector = _runner.Decisions;
            var restored = selector is not null
                ? await selector.RestoreSelectionAsync(
                    _conversationId).ConfigureAwait(false)
#pragma warning disable CS0618
                : await store.RestoreLegacySelectionAsync(
                    _conversationId, null, null).ConfigureAwait(false);
#pragma warning restore CS0618
            var selection = restored?.Selection;
            if (selection is null)
            {
                Console.WriteLine("This session changed. Choose the model again.");
                return false;
            }

            var savedLane = selection.Route ?? restored!.LaneName;
            // An explicit lane wins. Otherwise the saved route, then the saved lane name, then the
            // current lane is used.
            var effectiveLane = _explicitLane ? _lane : savedLane ?? _lane;
            if (_orchestrator.ResolveLane(effectiveLane) is not { } selected)
            {
                Console.WriteLine($"Lane '{effectiveLane}' is unavailable. Use /lanes, then /lane <name>.");
                return false;
            }
            if (!await store.TrySetSelectionAsync(
                _conversationId, selection.Revision,
                SydeTor.Abstractions.LlmRouting.Decisions.ModelSelectionPolicy.UserChoice(
                    selection, selected.Name, model ?? selected.Model)).ConfigureAwait(false))
            {
                Console.WriteLine("This session changed. Choose the model again.");
                return false;
            }
            // The saved selection now carries the choice, so the lane follows it and stops being
            // explicit.
            _lane = selected.Name;
            _explicitLane = false;
        }
        else
        {
            _explicitLane = true;
        }
        _runner.ModelOverride = model;
        return true;
    }

    private async Task PrintHelpAsync()
    {
        Console.WriteLine("""
            Commands:
              /help                    show this help
              /greeting                show a welcome message
              /lanes                   list lanes (* = current)
              /lane <name>             switch the current lane (offers to install missing CLIs)
              /install [cli]           list or install subscription CLIs (claude, codex, gemini-cli, grok-build)
              /login <cli>             start sign-in for an installed subscription CLI
              /models                  probe providers and list available models
              /keys                    show which provider keys are set (names only)
              /key <provider> [value]  save an API key to the vault (omit the value to type it hidden; brave = web search)
              /secret [--site <host>] <name> [value]   save a password/token/key to the vault (omit the value to type it hidden;
                                       --site limits where it may be sent, else the first host it is sent to is kept)
              /secrets                 list stored secret names (never values)
              /forget <name>           delete a stored secret
              /import-passwords <csv>  import a browser or password-manager CSV export into the vault
              /undo, /rewind           undo the file changes of the last turn (asks first)
              /compare [--models a,b] [--judge c] <prompt>
                                       send one prompt to several models (lane or lane:model); with a judge they review
                                       each other and may concede, and the judge settles a disagreement (/review = same)
              /model [id|auto]         run the lane with an exact model id (auto = the lane's configured model)
              /local-only [on|off]     require verified local inference for this task
              /mode [auto|ask-risky|ask] permission mode: ask before risky or every side effect
              /plan                    toggle plan mode (investigate read-only, propose a plan); /approve implements it
              /goal <objective>        keep working toward a verified goal across turns
              /goal status|pause|resume|cancel
                                       inspect or control the current goal; Ctrl+C pauses a running goal
              /goal start <objective>  start a goal whose wording begins with status, pause, resume, cancel or start
              /compact                 compact the working context at the start of the next message
              /cost                    tokens and cost reported in this process, plus tracked API usage
              /status                  repository, session, lane, modes and usage at a glance
              /agents                  the agents this session started
              /mcp                     configured external MCP servers and the native tool bridge
              /export [path]           save this session's transcript as Markdown
              /init                    write or improve the repository's AGENTS.md
              /sessions, /resume [n|id] list saved sessions of this repository, or switch to one
              /new, /clear             start a new conversation
              /fork                    branch this conversation with its saved history
              /hooks                   show the repository's hooks and allow or keep them off
              /permissions             show the repository's permission rules (deny always applies) and allow or keep off its allow rules
              /quit                    exit
            Prefix a message with @<lane> to run just that message on that lane; @path/to/file attaches that file.
            Agents use stored secrets as {{secret:name}} in shell commands, environment values, and HTTP headers;
            the value is injected when the tool runs and never shown to a model.
            Add your own /commands as markdown in .milevan/commands/ (also .claude/commands) or commands/ in the Lanverel Code data folder.
            """);
        // Custom commands are listed after the built-in help with their source label; this throws
        // like CurrentRootAsync when the working folder is gone.
        var custom = await CustomCommandsAsync().ConfigureAwait(false);
        if (custom.Count > 0)
        {
            Console.WriteLine("Custom commands:");
            foreach (var command in custom)
            {
                Console.WriteLine(
                    $"  /{command.Name,-23} {command.Description} " +
                    $"({SydeTor.Coding.Extensions.ExtensionFiles.Label(command.Source)})");
            }
        }
    }

    /// <returns>True when the CLI lane is installed and ready for retry.</returns>
    private async Task<bool> TryInstallMissingCliLaneAsync(string laneName)
    {
        if (!SydeTor.Coding.Routing.CodingLaneDiscovery.TryResolveSubscriptionCli(
                laneName, out var descriptor))
        {
            Console.WriteLine($"Unknown lane '{laneName}'. Use /lanes to list lanes.");
            return false;
        }
        if (Services?.GetService(typeof(MileVan.Hosting.SubscriptionCliInstaller))
            is not MileVan.Hosting.SubscriptionCliInstaller installer)
        {
            Console.WriteLine($"{descriptor.DisplayName} is not installed. Run `npm install -g {descriptor.NpmPackage}` or `milevan --install-cli {descriptor.NativeLaneName}`.");
            return false;
        }
        if (SydeTor.Coding.Routing.CodingLaneDiscovery.IsCliInstalled(descriptor.ProviderName))
        {
            Console.WriteLine($"Lane '{laneName}' is not in the current lane configuration. Use /lanes to list lanes.");
            return false;
        }
        if (Console.IsInputRedirected)
        {
            Console.WriteLine($"{descriptor.DisplayName} ({descriptor.NpmPackage}) is not installed. Run `/install {descriptor.NativeLaneName}` or `milevan --install-cli {descriptor.NativeLaneName}`.");
            return false;
        }
        Console.Write($"{descriptor.DisplayName} ({descriptor.NpmPackage}) is not installed yet. Install it now? [Y/n] ");
        var answer = Console.ReadLine()?.Trim();
        if (!string.IsNullOrEmpty(answer)
            && !answer.Equals("y", StringComparison.OrdinalIgnoreCase)
            && !answer.Equals("yes", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("Skipped install.");
            return false;
        }

        return await RunCliInstallAsync(installer, descriptor.ProviderName).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a target, it lists every subscription CLI's stage and version under its own Ctrl+C
    /// token. With a target, it resolves the name and installs it.
    /// </summary>
    private async Task HandleInstallCommandAsync(string? target)
    {
        if (Services?.GetService(typeof(MileVan.Hosting.SubscriptionCliInstaller))
            is not MileVan.Hosting.SubscriptionCliInstaller installer)
        {
            Console.WriteLine("CLI installation is unavailable in this host.");
            return;
        }
        if (string.IsNullOrWhiteSpace(target))
        {
            using var cts = new CancellationTokenSource();
            void Cancel(object? _, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                cts.Cancel();
            }
            Console.CancelKeyPress += Cancel;
            try
            {
                var statuses = await installer.GetStatusesAsync(cts.Token).ConfigureAwait(false);
                foreach (var row in statuses)
                {
                    // Installed, needs-login and unknown-auth stages all read as installed with a
                    // sign-in hint; any stage not listed reads as not installed.
                    var status = row.Status.Stage switch
                    {
                        SydeTor.LlmRouting.Services.SubscriptionCliStage.Ready => "ready",
                        SydeTor.LlmRouting.Services.SubscriptionCliStage.Installed or SydeTor.LlmRouting.Services.SubscriptionCliStage.NeedsLogin
                            or SydeTor.LlmRouting.Services.SubscriptionCliStage.AuthUnknown =>
                            $"installed (sign in: /login {row.Descriptor.NativeLaneName})",
                        SydeTor.LlmRouting.Services.SubscriptionCliStage.WrongPlatform => "wrong architecture (reinstall)",
                        SydeTor.LlmRouting.Services.SubscriptionCliStage.DesktopOnly => "desktop app detected (install CLI)",
                        SydeTor.LlmRouting.Services.SubscriptionCliStage.Checking => "installed (probe busy)",
                        _ => $"not installed (/install {row.Descriptor.NativeLaneName})",
                    };
                    var version = string.IsNullOrWhiteSpace(row.Status.Version) ? "" : $"  {row.Status.Version}";
                    Console.WriteLine($"  {row.Descriptor.NativeLaneName,-12} {row.Descriptor.DisplayName,-16} {status}{version}");
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Console.WriteLine("Cancelled.");
            }
            finally
            {
                Console.CancelKeyPress -= Cancel;
            }
            return;
        }

        if (!SydeTor.Coding.Routing.CodingLaneDiscovery.TryResolveSubscriptionCli(
                target, out var descriptor))
        {
            Console.WriteLine($"Unknown subscription CLI '{target}'. Use: claude, codex, gemini-cli, or grok-build.");
            return;
        }
        await RunCliInstallAsync(installer, descriptor.ProviderName).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the name, the installer and the installed state in turn, each with its own message,
    /// before asking the installer to start sign-in.
    /// </summary>
    private async Task HandleLoginCommandAsync(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            Console.WriteLine("Usage: /login <claude|codex|gemini-cli|grok-build>");
            return;
        }
        if (!SydeTor.Coding.Routing.CodingLaneDiscovery.TryResolveSubscriptionCli(
                target, out var descriptor))
        {
            Console.WriteLine($"Unknown subscription CLI '{target}'. Use: claude, codex, gemini-cli, or grok-build.");
            return;
        }
        if (Services?.GetService(typeof(MileVan.Hosting.SubscriptionCliInstaller))
            is not MileVan.Hosting.SubscriptionCliInstaller installer)
        {
            Console.WriteLine($"Run `{descriptor.LoginCommandHint}` in a terminal to sign in.");
            return;
        }
        if (!SydeTor.Coding.Routing.CodingLaneDiscovery.IsCliInstalled(descriptor.ProviderName))
        {
            Console.WriteLine($"{descriptor.DisplayName} is not installed yet. Run `/install {descriptor.NativeLaneName}` first.");
            return;
        }
        var started = await installer.StartLoginAsync(descriptor.ProviderName).ConfigureAwait(false);
        Console.WriteLine(started
            ? $"Started sign-in for {descriptor.DisplayName}. Complete sign-in in your browser/terminal (or run `{descriptor.LoginCommandHint}` directly), then check with `/install`."
            : $"Could not start sign-in automatically. Run `{descriptor.LoginCommandHint}` in a terminal.");
    }

    /// <summary>
    /// Shared by /install and the missing-lane offer. Progress lines are printed indented and blank
    /// ones are skipped. Ctrl+C cancels only this install through the dedicated token, and the
    /// handler is removed in finally.
    /// </summary>
    internal static async Task<bool> RunCliInstallAsync(
        MileVan.Hosting.SubscriptionCliInstaller installer,
        string providerName)
    {
        using var cts = new CancellationTokenSource();
        void Cancel(object? _, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            cts.Cancel();
        }
        Console.CancelKeyPress += Cancel;
        try
        {
            var progress = new Progress<string>(line =>
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    Console.WriteLine($"  {line}");
                }
            });
            var outcome = await installer.EnsureInstalledAsync(providerName, progress, cts.Token)
                .ConfigureAwait(false);
            // A failed install prints the installer's error summary and returns false.
            if (!outcome.Succeeded)
            {
                Console.WriteLine($"Could not install {outcome.Descriptor.DisplayName}: {outcome.ErrorSummary}");
                return false;
            }

            var version = string.IsNullOrWhiteSpace(outcome.Status.Version)
                ? ""
                : $" ({outcome.Status.Version})";
            Console.WriteLine(outcome.AlreadyInstalled
                ? $"{outcome.Descriptor.DisplayName} is already installed{version}."
                : $"Installed {outcome.Descriptor.DisplayName}{version}.");
            // An install can succeed and still need sign-in; the method then still returns true,
            // with a hint to sign in.
            if (outcome.NeedsLogin)
            {
                Console.WriteLine($"Sign in with `/login {outcome.Descriptor.NativeLaneName}` or `{outcome.Descriptor.LoginCommandHint}` before sending prompts on {outcome.Descriptor.NativeLaneName}.");
            }
            return true;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Console.WriteLine("Install cancelled.");
            return false;
        }
        finally
        {
            Console.CancelKeyPress -= Cancel;
        }
    }

    /// <summary>
    /// N format gives 32 hex digits with no hyphens; status and listings show the first 8.
    /// </summary>
    private static string NewConversationId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Names without the slash, used to keep custom commands apart from built-ins and passed with
    /// unknown-command reports.
    /// </summary>
    private static readonly string[] BuiltInCommands =
        ["quit", "exit", "q", "help", "?", "greeting", "lanes", "lane", "install", "login", "models", "keys",
            "key", "import-passwords", "new", "clear", "auto", "secret", "secrets", "forget", "hooks", "undo", "rewind",
            "review", "sessions", "resume", "fork", "plan", "approve", "goal", "compact", "cost", "status",
            "agents", "mcp", "export", "model", "mode", "init", "permissions"];

    /// <summary>
    /// Zero or negative means not tracked; 1.5 formats as "$1.5000".
    /// </summary>
    internal static string FormatCost(decimal cost) =>
        cost > 0 ? $"${cost:0.0000}" : "cost not tracked";
}
