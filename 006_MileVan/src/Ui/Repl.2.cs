/*
 * Runs an interactive console loop for a coding assistant. Each typed line is either a slash
 * command, dispatched by HandleCommandAsync, or a request that RunMessageAsync hands to TurnRunner
 * under the current conversation id and lane. The conversation id, the current lane and the
 * explicit-lane flag are mutable state shared by the loop, by the commands that start, fork or
 * resume sessions, and by the Ctrl+C handler. That handler either cancels a running turn through
 * _turnCts or, when idle, counts presses toward exit. RunAsync fixes the order: offer repository
 * hooks and permission rules, run session-start hooks, loop, then run session-end hooks and forget
 * the conversation before rethrowing any loop failure.
 */
using System.Linq;
using System.Text;

namespace MileVan.Ui;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using MileVan;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Prompting;
using SydeTor.Coding.Routing;

using SydeTor.Coding;
using SydeTor.Coding.Review;
using SydeTor.Coding.SelfImprovement;
using SydeTor.LlmRouting.Configuration;
using MileVan.Hosting;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Mcp;
using MileVan.Hosting.Secrets;
using MileVan.Hosting.Web;
using SydeTor.Secrets;

/// <summary>
///   An interactive console session: type coding requests, the <see cref="ICodingTurnOrchestrator"/> routes each
///   one across the configured lanes. Slash commands manage lanes.
/// </summary>
public sealed class Repl
{
    // The providers whose key presence /keys reports.
    private static readonly string[] KeyProviders =
        ["OpenAI", "Claude", "Gemini", "OpenRouter", "DeepSeek", "Grok", "HuggingFace", "Venice"];

    /// <summary>
    /// Supplies the configured lanes and resolves lane names. Here it is only used to list,
    /// validate and pick lanes; the turns themselves run through _runner.
    /// </summary>
    private readonly ICodingTurnOrchestrator _orchestrator;
    /// <summary>
    /// Holds the turn-level switches that commands flip between messages: plan mode, model
    /// override, permission mode, pending context, compaction and checkpoints.
    /// </summary>
    private readonly TurnRunner _runner;
    private readonly ILlmApiKeyProvider _keys;
    private readonly ILlmProviderRegistry _registry;
    /// <summary>
    /// When null, secret commands are not intercepted and fall through to the switch, and the web
    /// search key cannot be saved or reported.
    /// </summary>
    private readonly SecretIntake? _secrets;
    private readonly PasswordCsvImporter? _passwordImporter;
    private readonly string _repoRoot;

    /// <summary>
    /// Replaced by /new, /clear, /fork and /resume, and by InitialConversationId at the start of
    /// RunAsync; every hook, runner and catalog call is keyed by it.
    /// </summary>
    private string _conversationId = NewConversationId();
    /// <summary>
    /// Name of the lane ordinary messages go to; null when no lane is configured, shown as "none"
    /// in the prompt.
    /// </summary>
    private string? _lane;
    /// <summary>
    /// True while the user has pinned a lane, so the runner is told to keep it instead of choosing
    /// automatically; cleared after the next completed turn and by /new, /fork, /resume and /auto.
    /// </summary>
    private bool _explicitLane;
    /// <summary>
    /// Set only while RunMessageAsync awaits a turn, so the Ctrl+C handler can tell a running turn
    /// from an idle prompt.
    /// </summary>
    private CancellationTokenSource? _turnCts;
    /// <summary>
    /// Time of the last idle Ctrl+C; MinValue makes the first press after start-up or after a turn
    /// count as a first press, never a second.
    /// </summary>
    private DateTime _lastIdleInterrupt = DateTime.MinValue;
    /// <summary>
    /// Volatile because the Ctrl+C handler writes it on another thread while the read loop checks
    /// it.
    /// </summary>
    private volatile bool _exitRequested;

    public Repl(
        ICodingTurnOrchestrator orchestrator,
        TurnRunner runner,
        ILlmApiKeyProvider keys,
        ILlmProviderRegistry registry,
        string repoRoot,
        string? initialLane,
        string? defaultLane,
        SecretIntake? secrets = null,
        PasswordCsvImporter? passwordImporter = null)
    {
        // Only the lane choice below needs work; the other dependencies are stored as given.
        _orchestrator = orchestrator;
        _runner = runner;
        _keys = keys;
        _registry = registry;
        _repoRoot = repoRoot;
        _secrets = secrets;
        _passwordImporter = passwordImporter;
        // Lane precedence: the explicit initial lane, then the default, then the first lane in
        // orchestrator order. With neither given and no lanes configured, _lane stays null and the
        // prompt shows "none".
        _lane = initialLane ?? defaultLane ?? orchestrator.Lanes.FirstOrDefault()?.Name;
        // Only a lane the caller named counts as pinned; a default or first-listed lane leaves
        // automatic selection free.
        _explicitLane = initialLane is not null;
    }

    /// <summary>
    ///   Session id to resume instead of generating a new one.
    /// </summary>
    public string? InitialConversationId { get; init; }

    /// <summary>
    ///   The host service provider, for the slash commands that need more of it than the runner does.
    /// </summary>
    public IServiceProvider? Services { get; init; }

    /// <summary>
    ///   MileVan's per-user data paths, needed by the MCP commands for the external-server table. Null where the
    ///   host does not expose them.
    /// </summary>
    public MileVanDataPaths? DataPaths { get; init; }

    /// <summary>
    /// Drives one whole session: start-up offers and hooks, the read loop, and cleanup that still
    /// runs when the loop throws.
    /// </summary>
    public async Task RunAsync()
    {
        // A resumed session continues under its stored id.
        if (InitialConversationId is not null)
        {
            // Set before any hook or catalog call so all of them see the resumed id rather than
            // the freshly generated one.
            _conversationId = InitialConversationId;
        }

        Console.WriteLine($"Lanverel Code - repo: {_repoRoot}");

        // The banner needs the session catalog; without it a resumed session is still used, just
        // not announced.
        if (InitialConversationId is not null && _runner.Sessions is { } resumedCatalog)
        {
            var resumed = await resumedCatalog.GetAsync(_conversationId).ConfigureAwait(false);
            // Shows at most the first eight characters of the id. When the catalog has no record,
            // the title is left out and the last-activity value prints empty.
            Console.WriteLine($"Resumed session {_conversationId[..Math.Min(8, _conversationId.Length)]}"
                              + $"{(resumed is null ? "" : $" \"{resumed.Title}\"")}"
                              + $" (last activity {resumed?.LastActivityUtc.ToLocalTime():g}).");
        }

        Console.WriteLine("Type a request, or /help. Ctrl+C cancels a running turn.");

        // Lanes are only warned about here; the loop still starts so the user can add a key with
        // /key.
        if (_orchestrator.Lanes.Count == 0)
        {
            Console.WriteLine("No lanes configured. Install the Claude Code or Codex CLI, or set an API key with /key.");
        }

        // With onlyWhenPending both offers stay silent unless a repository actually defines
        // something waiting for approval.
        await OfferRepositoryHooksAsync(onlyWhenPending: true).ConfigureAwait(false);
        await OfferRepositoryPermissionsAsync(onlyWhenPending: true).ConfigureAwait(false);

        // Start hooks run before the handler is attached and before the first prompt, so any
        // context they return is queued for the first message.
        await RunSessionStartAsync("startup").ConfigureAwait(false);
        // Subscribed only for the loop and removed before the end hooks, so a Ctrl+C during
        // cleanup follows the default console behaviour.
        Console.CancelKeyPress += OnCancelKeyPress;
        Exception? exit = null;
        try
        {
            // Also ends when a second idle Ctrl+C sets _exitRequested, though the check only
            // happens after the current ReadLine returns.
            while (!_exitRequested)
            {
                Console.Write($"milevan ({_lane ?? "none"})> ");
                var line = Console.ReadLine();
                // ReadLine returns null at end of input, for example a closed pipe, which ends the
                // session like /quit.
                if (line is null)
                {
                    break;
                }

                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                // Any line starting with a slash is treated as a command, so a request cannot
                // begin with '/'.
                if (line.StartsWith('/'))
                {
                    // HandleCommandAsync returns false only for /quit, /exit and /q.
                    if (!await HandleCommandAsync(line).ConfigureAwait(false))
                    {
                        break;
                    }
                }
                else
                {
                    await RunMessageAsync(line).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception)
        {
            // Kept rather than rethrown here so the handler removal, end hooks and conversation
            // cleanup below still run.
            exit = exception;
        }

        // Cleanup order: stop intercepting Ctrl+C, run end hooks while the conversation still
        // exists, then let the runner forget it.
        Console.CancelKeyPress -= OnCancelKeyPress;
        await RunSessionEndAsync("exit").ConfigureAwait(false);
        await _runner.ForgetConversationAsync(_conversationId).ConfigureAwait(false);
        if (exit is not null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace instead of
            // starting a new one at this line.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exit).Throw();
        }
    }

    /// <summary>
    /// Runs the host's session-start hooks for the current conversation; source names why the
    /// session began: startup, new or resume.
    /// </summary>
    private async Task RunSessionStartAsync(string source)
    {
        // Without a service provider there are no hooks, so nothing is run or queued.
        if (Services is null)
        {
            return;
        }

        var result = await MileVanTurnHooks.SessionStartAsync(Services, _conversationId, source)
            .ConfigureAwait(false);
        foreach (var warning in result.Warnings)
        {
            Console.Error.WriteLine($"[hooks] {warning}");
        }

        // Hook context is appended to any context already pending rather than replacing it.
        // Pending "A" plus hook context "B" becomes "A\n\nB", which the next turn receives.
        if (result.Context is not null)
        {
            _runner.PendingContext = _runner.PendingContext is null
                ? result.Context
                : _runner.PendingContext + "\n\n" + result.Context;
        }
    }

    /// <summary>
    /// Runs session-end hooks with a reason (exit, new or fork) and only prints their warnings;
    /// nothing is returned to the caller.
    /// </summary>
    private async Task RunSessionEndAsync(string reason)
    {
        if (Services is null)
        {
            return;
        }

        // Called before the conversation id changes, so the hooks see the conversation that is
        // ending.
        foreach (var warning in await MileVanTurnHooks.SessionEndAsync(Services, _conversationId, reason)
                     .ConfigureAwait(false))
        {
            Console.Error.WriteLine($"[hooks] {warning}");
        }
    }

    /// <summary>
    /// Sends one prompt to several models through ModelPanelReviewService and prints its summary.
    /// </summary>
    private async Task RunPanelReviewAsync(string arguments)
    {
        // /compare (and its old name /review) sends one prompt to a panel of lanes or lane:model picks. The first
        // tokens may name the models, e.g. `--models claude:opus,openai:gpt-5.5`, and a judge;
        // everything after them is the prompt.
        var (text, models, judge) = ParseCompare(arguments);
        // An empty prompt, including one where only flags were given, prints usage instead of
        // calling the service.
        if (text.Length == 0)
        {
            Console.WriteLine("Usage: /compare [--models lane[:model],lane[:model],...] [--judge lane[:model]] <prompt>");
            Console.WriteLine(
                "  Without --models the first configured API lanes answer. With --judge the models review each other's answers and may concede;");
            Console.WriteLine("  the judge decides only if they still disagree. Without --judge every model ranks every answer blind.");
            return;
        }

        // The service comes from the host container; hosts that do not register it report the
        // command as unavailable.
        if (Services?.GetService(typeof(ModelPanelReviewService)) is not ModelPanelReviewService service)
        {
            Console.WriteLine("Comparing models is unavailable in this host.");
            return;
        }

        // A private token for this review only, because _turnCts is null here and the main handler
        // would treat Ctrl+C as an idle press.
        using var cts = new CancellationTokenSource();

        void OnCancel(object? _, ConsoleCancelEventArgs e)
        {
            // Setting Cancel keeps the process alive so only the review stops.
            e.Cancel = true;
            cts.Cancel();
        }

        // Added for the duration of the review and removed in finally, so this cancel routine
        // never outlives its disposed token source.
        Console.CancelKeyPress += OnCancel;
        try
        {
            Console.Error.WriteLine(judge is null
                ? "[compare] Asking the models, then having them rank the answers blind. Ctrl+C cancels."
                : $"[compare] Asking the models; they review each other's answers and may concede, and {judge} judges a disagreement. Ctrl+C cancels.");
            // The conversation id travels with the request; a null model list lets the service
            // choose its default panel.
            var result = await service
                .ReviewAsync(new ModelPanelReviewRequest(text, null, null, _conversationId, models, judge), cts.Token)
                .ConfigureAwait(false);
            Console.WriteLine(result.Summary);
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("[compare] Cancelled.");
        }
        finally
        {
            Console.CancelKeyPress -= OnCancel;
        }
    }

    /// <summary>
    ///   Parses `/compare [--models lane[:model],...] [--judge lane[:model]] prompt`: the --models list and the
    ///   --judge pick, then the prompt (which keeps its spacing).
    /// </summary>
    public static (string Text, IReadOnlyList<ModelPanelPick>? Models, ModelPanelPick? Judge) ParseCompare(string arguments)
    {
        // Flags are only read at the front; parsing stops at the first token that does not start
        // with "--" or is not a known flag.
        var rest = arguments.Trim();
        List<ModelPanelPick>? models = null;
        ModelPanelPick? judge = null;
        while (rest.StartsWith("--", StringComparison.Ordinal))
        {
            // The flag ends at the first space or tab. A flag with nothing after it has no
            // boundary, and its value becomes empty.
            var boundary = rest.IndexOfAny([' ', '\t']);
            var head = boundary < 0 ? rest : rest[..boundary];
            // An unknown flag such as "--verbose" ends flag parsing and stays at the start of the
            // prompt.
            if (head != "--models" && head != "--judge")
            {
                break;
            }

            // Trace for "--models a:m1,b --judge c fix  it": head "--models", value "a:m1,b", rest
            // "--judge c fix  it". The next pass gives judge "c" and prompt "fix  it", with its
            // double space kept.
            var remainder = boundary < 0 ? "" : rest[boundary..].TrimStart();
            var tokenEnd = remainder.IndexOfAny([' ', '\t']);
            var value = tokenEnd < 0 ? remainder : remainder[..tokenEnd];
            rest = tokenEnd < 0 ? "" : remainder[tokenEnd..].TrimStart();
            if (head == "--judge")
            {
                judge = ModelPanelPick.Parse(value);
            }
            else
            {
                // Empty entries from doubled commas are removed, and picks that Parse returns as
                // null are dropped by OfType.
                models = value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(ModelPanelPick.Parse).OfType<ModelPanelPick>().ToList();
            }
        }

        // An empty or fully rejected model list is returned as null, so the service falls back to
        // its default models.
        return (rest, models is { Count: > 0 } ? models : null, judge);
    }

    /// <summary>
    ///   /undo (alias /rewind): takes back the file changes of this conversation's most recent turn from its
    ///   pre-turn checkpoint. Files changed since the turn are reported and only overwritten when the user says so.
    /// </summary>
    private async Task UndoLastTurnAsync()
    {
        // Both the checkpoint store and an undoable record for this conversation are needed;
        // either one missing ends with the same message.
        if (_runner.Checkpoints is not { } checkpoints || _runner.LastUndoable(_conversationId) is not { } record)
        {
            Console.WriteLine("No turn in this conversation has file changes to undo.");
            return;
        }

        // The preview only reports what an undo would do; nothing is changed until UndoAsync
        // below.
        var preview = await checkpoints.PreviewUndoAsync(record.RepositoryRoot, _conversationId, record.CheckpointId)
            .ConfigureAwait(false);
        switch (preview.Status)
        {
            // Undone and Conflicted both have changes to confirm; every other status is only
            // reported, in the default branch.
            case TurnUndoStatus.Undone:
            case TurnUndoStatus.Conflicted:
                Console.WriteLine(preview.Summary);
                // Paths the preview already lists as restored are left out, so only pending work
                // is shown.
                foreach (var change in preview.Changes.Where(f => !preview.AlreadyRestored.Contains(f.Path)))
                {
                    // Wording is the inverse of the turn's change: a created file is deleted, a
                    // deleted one restored, and any other change reverted. The trailing spaces
                    // keep paths aligned.
                    var verb = change.Kind == TurnFileChangeKind.Created ? "delete "
                        : change.Kind == TurnFileChangeKind.Deleted ? "restore"
                        : "revert ";
                    Console.WriteLine(
                        $"  {verb} {change.Path}{(preview.Conflicts.Contains(change.Path) ? "   (changed since this turn)" : "")}");
                }

                // The user's answer becomes the conflict mode for UndoAsync. Abort here means
                // nothing is undone and the method returns early.
                TurnUndoConflictMode mode;
                if (preview.Conflicts.Count == 0)
                {
                    Console.Write("Undo these changes? [y/N] ");
                    if (!string.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Nothing changed.");
                        return;
                    }

                    // With no conflicts in the preview, a plain yes is sent with Abort as the
                    // conflict mode.
                    mode = TurnUndoConflictMode.Abort;
                }
                else
                {
                    Console.Write("[a] undo anyway (overwrite changed files)  [s] skip changed files  [c] cancel: ");
                    var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
                    // Only "a" or "s", in any case, proceed: a overwrites changed files, s keeps
                    // them. Anything else, including end of input, cancels.
                    mode = answer == "a" ? TurnUndoConflictMode.Overwrite
                        : answer == "s" ? TurnUndoConflictMode.Keep
                        : TurnUndoConflictMode.Abort;
                    if (mode == TurnUndoConflictMode.Abort)
                    {
                        Console.WriteLine("Nothing changed.");
                        return;
                    }
                }

                // Carries out the undo against the same checkpoint the preview used.
                var result = await checkpoints
                    .UndoAsync(record.RepositoryRoot, _conversationId, record.CheckpointId, mode).ConfigureAwait(false);
                Console.WriteLine(result.Summary);
                foreach (var keptPath in result.Kept)
                {
                    Console.WriteLine("  kept " + keptPath);
                }

                // The backup reference is printed only after a full undo, not after a conflicted
                // or partial one.
                var backupRef = result.BackupRef;
                if (backupRef is not null && result.Status == TurnUndoStatus.Undone)
                {
                    Console.WriteLine("  (replaced content saved as " + backupRef + ")");
                }

                // The pattern "is Undone or NothingToChange" binds before &&. A checkpoint is
                // marked undone only when the status is one of those two and no file was kept, so
                // a run with skipped files stays undoable.
                if (result.Status is TurnUndoStatus.Undone or TurnUndoStatus.NothingToChange
                    && result.Kept.Count == 0)
                {
                    _runner.MarkUndone(record.CheckpointId);
                }

                break;
            // Any other preview status only prints its summary and changes nothing.
            default:
                Console.WriteLine(preview.Summary);
                // A checkpoint with nothing left to change is marked undone as well, since there
                // is nothing left to take back.
                if (preview.Status == TurnUndoStatus.NothingToChange)
                {
                    _runner.MarkUndone(record.CheckpointId);
                }

                break;
        }
    }

    /// <summary>
    ///   Ctrl+C cancels the active turn. At an idle prompt the first press re-prints the prompt and a second within
    ///   5 seconds exits.
    /// </summary>
    private void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
    {
        // Read once into a local: the turn's finally may set the field to null at any moment on
        // the main thread.
        var cts = _turnCts;
        if (cts is not null)
        {
            // While a turn runs, Ctrl+C never ends the process; it only cancels that turn.
            e.Cancel = true;
            // The turn may have ended and disposed its token source between the read above and
            // this call; that race is ignored.
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            return;
        }

        // Idle case example: a press at 12:00:00 and another at 12:00:03 exit; a second press at
        // 12:00:06 is treated as a new first press.
        var now = DateTime.UtcNow;
        if (now - _lastIdleInterrupt < TimeSpan.FromSeconds(5))
        {
            // Second interrupt while no turn runs: closing the prompt is the expected action.
            _exitRequested = true;
            // Leaving Cancel false lets the console's default Ctrl+C handling terminate the
            // process.
            e.Cancel = false;
            return;
        }

        // The first idle press is remembered and swallowed. The prompt is printed again because
        // the pending ReadLine keeps waiting on the same line.
        _lastIdleInterrupt = now;
        e.Cancel = true;
        Console.WriteLine();
        Console.WriteLine("(press Ctrl+C again or type /quit to exit)");
        Console.Write($"milevan ({_lane ?? "none"})> ");
    }

    private async Task RunMessageAsync(string line)
    {
        // @<lane> message sends this one turn to a specific lane while the default lane is unchanged.
        var lane = _lane;
        // Starts from the session's pin state; an @lane prefix below pins only this turn.
        var lockLane = _explicitLane;
        var text = line;
        if (line.StartsWith('@'))
        {
            // Example: "@fast fix tests" gives name "fast" and text "fix tests". "@fast" alone
            // gives empty text and prints usage.
            var boundary = line.IndexOfAny([' ', '\t']);
            var name = boundary < 0 ? line[1..] : line[1..boundary];
            text = boundary < 0 ? "" : line[(boundary + 1)..].Trim();
            // The lane is validated before anything runs, so an unknown name starts no turn.
            if (_orchestrator.ResolveLane(name) is null)
            {
                Console.WriteLine($"Unknown lane '{name}'. Use /lanes to list lanes.");
                return;
            }

            if (text.Length == 0)
            {
                Console.WriteLine($"Usage: @{name} <message>");
                return;
            }

            lane = name;
            // Only the locals change; _lane and _explicitLane keep their values, so the next
            // message goes back to the default lane.
            lockLane = true;
        }

        // A fresh token source per turn. The using disposes it when the method ends, after
        // _turnCts is cleared in finally.
        using var cts = new CancellationTokenSource();
        // Publishing the source is what lets OnCancelKeyPress cancel this turn instead of counting
        // an idle press.
        _turnCts = cts;
        try
        {
            // lockLane tells the runner to keep the given lane rather than choose one
            // automatically.
            await _runner.RunAsync(_conversationId, text, lane, cts.Token, lockLane).ConfigureAwait(false);
            // The next message uses automatic selection again.
            _explicitLane = false;
        }
        finally
        {
            // Cleared even when the turn throws, so a later Ctrl+C is never sent to a finished
            // turn.
            _turnCts = null;
        }

        // Resetting to MinValue means a Ctrl+C pressed right after a turn is counted as a first
        // idle press, not as the second that exits.
        _lastIdleInterrupt = DateTime.MinValue;
    }

    /// <returns>False to exit the REPL, otherwise true.</returns>
    private async Task<bool> HandleCommandAsync(string line)
    {
        // Secret commands are recognised on the raw line before splitting, so their values never
        // pass through the generic parsing below.
        if (_secrets is not null && SecretIntake.IsCommand(line))
        {
            await HandleSecretCommandAsync(line).ConfigureAwait(false);
            return true;
        }

        // At most three parts: the command, its first argument, and the rest. "/key openai abc
        // def" gives ["/key", "openai", "abc def"]. The line is already trimmed, so parts[0] is
        // always its prefix.
        var parts = line.Split([' ', '\t'], 3, StringSplitOptions.RemoveEmptyEntries);
        var command = parts[0].ToLowerInvariant();
        switch (command)
        {
            // The only case that returns false and so ends the read loop in RunAsync.
            case "/quit" or "/exit" or "/q":
                return false;
            case "/help" or "/?":
                PrintHelp();
                break;
            case "/lanes":
                PrintLanes();
                break;
            case "/lane":
                // Without an argument this only reports the current lane.
                if (parts.Length < 2)
                {
                    Console.WriteLine($"Current lane: {_lane ?? "none"}");
                }
                else if (_orchestrator.ResolveLane(parts[1]) is { } picked)
                {
                    // Explicit: the next ordinary message stays on this lane (change it with /lane, @lane or
                    // /auto, or leave the process), so the settings priority order does not reroute it.
                    _lane = picked.Name;
                    _explicitLane = true;
                    Console.WriteLine($"Lane set to {picked.Name} ({picked.Provider}/{picked.Model}).");
                }
                else
                {
                    Console.WriteLine($"Unknown lane '{parts[1]}'. Use /lanes to list lanes.");
                }

                break;
            case "/models":
            {
                // Probing the providers can take a while, so Ctrl+C cancels just this listing
                // through its own token.
                using var cts = new CancellationTokenSource();

                void OnCancel(object? _, ConsoleCancelEventArgs e)
                {
                    e.Cancel = true;
                    cts.Cancel();
                }

                Console.CancelKeyPress += OnCancel;
                try
                {
                    await ModelLister.PrintAsync(_registry, cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    Console.CancelKeyPress -= OnCancel;
                }

                break;
            }
            case "/keys":
            {
                // Only whether a key is present, never its value.
                foreach (var providerId in KeyProviders)
                {
                    // Asks the key provider whether each fixed provider id has a key; the key
                    // value itself is never fetched.
                    var set = await _keys.HasApiKeyAsync(providerId).ConfigureAwait(false);
                    Console.WriteLine($"{providerId,-12} {(set ? "set" : "missing")}");
                }

                if (_secrets is not null)
                {
                    // The web search key lives in the secret vault rather than with the LLM keys,
                    // so it is only reported when a vault is available.
                    var brave = await MileVanWebSearch.IsConfiguredAsync(_secrets.Vault).ConfigureAwait(false);
                    Console.WriteLine($"{"Brave",-12} {(brave ? "set" : "missing")} (web search)");
                }

                break;
            }
            case "/key":
            {
                // Saves a provider API key in the protected vault. Without an inline value the key is read hidden so
                // it never reaches the console or shell history.
                if (parts.Length < 2)
                {
                    Console.WriteLine(
                        "Usage: /key <provider> [value]   (providers: openai, anthropic, gemini, openrouter, deepseek, grok, huggingface, venice, brave (web search); omit the value to type it hidden)");
                    break;
                }

                // The web search key is checked before ResolveKeyProvider because that mapping
                // does not know it.
                var target = parts[1].ToLowerInvariant();
                if (target is "brave" or "brave-search")
                {
                    // The web search key is stored in the vault the host's web search reads from.
                    if (_secrets is null)
                    {
                        Console.WriteLine("The vault is unavailable in this host.");
                        break;
                    }

                    // A value given inline is the rest of the line, trimmed; otherwise it is typed
                    // without echo.
                    var key = parts.Length >= 3 ? parts[2].Trim() : ReadHidden("Brave Search API key: ");
                    if (key.Length == 0)
                    {
                        Console.WriteLine("No key entered.");
                        break;
                    }

                    await MileVanWebSearch.SaveKeyAsync(_secrets.Vault, key).ConfigureAwait(false);
                    Console.WriteLine(
                        "Brave Search key saved in the protected vault. web.search is available now.");
                    break;
                }

                // Aliases map to canonical ids, for example "hf" to "HuggingFace"; an unmatched
                // name is rejected before asking for a value.
                var providerId = ResolveKeyProvider(parts[1]);
                if (providerId is null)
                {
                    Console.WriteLine($"Unknown provider '{parts[1]}'.");
                    break;
                }

                // An empty value, typed or inline, saves nothing.
                var value = parts.Length >= 3 ? parts[2].Trim() : ReadHidden($"{providerId} API key: ");
                if (value.Length == 0)
                {
                    Console.WriteLine("No key entered.");
                    break;
                }

                // The saved key is not turned into a lane here; the message tells the user a
                // restart or a settings edit is needed.
                await _keys.SetApiKeyAsync(providerId, value).ConfigureAwait(false);
                Console.WriteLine(
                    $"Key saved for {providerId} in the protected vault. Restart Lanverel Code (or add a lane in settings.json) to use it as a lane.");
                break;
            }
            case "/import-passwords":
            {
                if (_passwordImporter is null)
                {
                    Console.WriteLine("Password import is unavailable in this host.");
                }
                else if (parts.Length < 2)
                {
                    Console.WriteLine(
                        "Usage: /import-passwords <path-to-export.csv>   (Chrome, Edge, Firefox, Bitwarden, 1Password, LastPass exports)");
                }
                else
                {
                    // Taken from the whole line rather than parts[1] so a path containing spaces
                    // survives; surrounding quotes are stripped and a relative path is resolved
                    // against the repository root.
                    var path = line[parts[0].Length..].Trim().Trim('"');
                    var summary = await _passwordImporter
                        .ImportFileAsync(Path.GetFullPath(path, _repoRoot)).ConfigureAwait(false);
                    Console.WriteLine(summary.Describe());
                    if (summary.Success && summary.Names.Count > 0)
                    {
                        // At most 20 login names are listed. With 23 names the first 20 print
                        // followed by "(+3 more)".
                        Console.WriteLine("Logins: " + string.Join(", ", summary.Names.Take(20))
                            + (summary.Names.Count > 20 ? $" (+{summary.Names.Count - 20} more)" : ""));
                    }
                }

                break;
            }
            case "/undo" or "/rewind":
                await UndoLastTurnAsync().ConfigureAwait(false);
                break;
            case "/review" or "/compare":
                await RunPanelReviewAsync(line[parts[0].Length..].Trim()).ConfigureAwait(false);
                break;
            case "/clear" or "/new":
                // End hooks run for the old id, the runner forgets it, and only then are the new
                // id and a clean pending context set, so the start hooks add context for the new
                // conversation alone.
                await RunSessionEndAsync("new").ConfigureAwait(false);
                await _runner.ForgetConversationAsync(_conversationId).ConfigureAwait(false);
                _conversationId = NewConversationId();
                _explicitLane = false;
                _runner.PendingContext = null;
                Console.WriteLine("Started a new conversation.");
                await RunSessionStartAsync("new").ConfigureAwait(false);
                break;
            case "/sessions":
                await PrintSessionsAsync().ConfigureAwait(false);
                break;
            case "/fork":
            {
                if (Services?.GetService(typeof(ConversationForkService)) is not ConversationForkService forks)
                {
                    Console.WriteLine("Conversation forking is unavailable in this host.");
                    break;
                }

                try
                {
                    // The id only changes after the fork succeeds, so a failing fork leaves the
                    // session as it was and only prints the error.
                    var forked = await Task.Run(() => forks.ForkAsync(_conversationId)).ConfigureAwait(false);
                    await RunSessionEndAsync("fork").ConfigureAwait(false);
                    // From here on, hooks, runner and catalog calls use the forked session.
                    // Pending context and plan approval are reset so nothing from before carries
                    // over.
                    _conversationId = forked.Id;
                    _runner.PendingContext = null;
                    _runner.ClearPlanApproval();
                    Console.WriteLine(
                        $"Forked into session {forked.Id}. Working files are shared with the original chat.");
                    await RunSessionStartAsync("resume").ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"Could not fork: {exception.Message}");
                }

                break;
            }
            case "/resume":
                if (parts.Length < 2)
                {
                    await PrintSessionsAsync().ConfigureAwait(false);
                }
                else
                {
                    await ResumeAsync(parts[1]).ConfigureAwait(false);
                }

                break;
            case "/plan":
                // A plain toggle; the runner's PlanMode decides how the following turns behave.
                _runner.PlanMode = !_runner.PlanMode;
                if (_runner.PlanMode)
                {
                    Console.WriteLine(
                        "Plan mode is on: the next turns investigate read-only and end with a plan. /approve implements it.");
                }
                else
                {
                    Console.WriteLine("Plan mode is off.");
                }

                break;
            case "/approve":
                // Approval needs plan mode on and a plan already delivered; each failed condition
                // has its own message.
                if (!_runner.PlanMode)
                {
                    Console.WriteLine("Plan mode is off; there is no plan waiting for approval.");
                }
                else if (!_runner.PlanAwaitingApproval)
                {
                    Console.WriteLine("No plan has been delivered yet. Ask for one first (plan mode is on).");
                }
                else
                {
                    // Plan mode is switched off before the implementing message is sent, so that
                    // turn is not held to read-only investigation.
                    _runner.PlanMode = false;
                    await RunMessageAsync(
                        "Plan approved. Implement the approved plan now, step by step, updating the task list as you go, and verify the result.")
                        .ConfigureAwait(false);
                }

                break;
            case "/compact":
                // Only a flag for the next turn; nothing is compacted until a message is sent.
                _runner.CompactNextTurn = true;
                Console.WriteLine(
                    "The next message will compact the conversation's working context first (API lanes; native CLIs manage their own context).");
                break;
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
                // The path comes from the whole remaining line, unquoted, so spaces in it survive.
                // Without an argument ExportAsync picks a default location.
                await ExportAsync(parts.Length < 2 ? null : line[parts[0].Length..].Trim().Trim('"'))
                    .ConfigureAwait(false);
                break;
            case "/model":
                if (parts.Length < 2)
                {
                    Console.WriteLine(
                        $"Model override: {_runner.ModelOverride ?? "none (the lane's configured model)"}. Usage: /model <id> or /model auto");
                }
                else if (string.Equals(parts[1], "auto", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(parts[1], "none", StringComparison.OrdinalIgnoreCase))
                {
                    // "auto" and "none", in any case, both clear the override and fall back to the
                    // lane's configured model.
                    _runner.ModelOverride = null;
                    Console.WriteLine("Model override cleared.");
                }
                else
                {
                    // Any other word is stored as the exact model id; only the model changes and
                    // the lane keeps its provider.
                    _runner.ModelOverride = parts[1].Trim();
                    Console.WriteLine(
                        $"Model set to {_runner.ModelOverride} for lane {_lane ?? "none"} (the lane's provider stays).");
                }

                break;
            case "/mode":
                if (parts.Length < 2)
                {
                    Console.WriteLine(
                        $"Permission mode: {CodingPermissionPolicy.Name(_runner.PermissionMode)}. Usage: /mode auto|ask-risky|ask");
                }
                else if (!CodingPermissionPolicy.TryParse(parts[1], out var mode))
                {
                    Console.WriteLine($"Unknown mode '{parts[1]}'. Use auto, ask-risky or ask.");
                }
                else
                {
                    // A mode that asks causes native CLI lanes to be skipped, as the message says;
                    // Auto leaves them in use.
                    _runner.PermissionMode = mode;
                    Console.WriteLine(
                        $"Permission mode set to {CodingPermissionPolicy.Name(mode)}.{(mode == CodingPermissionMode.Auto ? "" : " Native CLI lanes are skipped while a mode asks.")}");
                }

                break;
            case "/init":
                // Asks for the instructions every coding agent reads, then works on the repository the same way a
                // request does.
                await RunMessageAsync(
                        "Set up this repository's agent instructions. First look for an existing AGENTS.md or CLAUDE.md at the repository root and read it; if one exists, improve it rather than replacing it, keeping every existing rule. Then examine the repository (README, build files, project layout, test projects, scripts, CI configuration) and write a concise AGENTS.md at the root that tells a coding agent: what the project is and how it is laid out; the exact commands to build, run and test (and which test lanes matter); code style and conventions that are not obvious from the code; where configuration and secrets come from, without recording any secret; and the rules an agent must follow before committing. Keep it under about 150 lines, use headings and bullet lists, state only what you verified in the repository, and do not invent commands. If CLAUDE.md exists and AGENTS.md does not, create AGENTS.md and leave CLAUDE.md as a one-line pointer to it only if you were asked to; otherwise do not touch CLAUDE.md. Finish by listing what you wrote and anything you could not verify.")
                    .ConfigureAwait(false);
                break;
            case "/auto":
                // Without a session catalog the command does nothing and prints nothing.
                if (_runner.Sessions is { } sessionCatalog)
                {
                    // The session record is created first if needed, so the reassessment request
                    // has a session to attach to.
                    await sessionCatalog.EnsureAsync(_conversationId, _repoRoot).ConfigureAwait(false);
                    await sessionCatalog.RequestReassessmentAsync(_conversationId).ConfigureAwait(false);
                    _explicitLane = false;
                    Console.WriteLine("Automatic selection will reassess the next prompt when enabled in Settings.");
                }

                break;
            case "/hooks":
                await OfferRepositoryHooksAsync(onlyWhenPending: false).ConfigureAwait(false);
                break;
            case "/permissions":
                await OfferRepositoryPermissionsAsync(onlyWhenPending: false).ConfigureAwait(false);
                break;
            default:
            {
                // Custom commands from Markdown files are sent as prompts.
                var extension = FindCustomCommand(command[1..]);
                // The name is the lowercased command without its slash; built-in names have
                // already matched above, and discovery excludes them.
                if (extension is not null)
                {
                    // The arguments are everything after the command word, spacing kept, and are
                    // expanded into the command's Markdown template.
                    var arguments = line.Length > parts[0].Length ? line[parts[0].Length..].Trim() : "";
                    await RunMessageAsync(CustomCommandExpander.Expand(extension, arguments))
                        .ConfigureAwait(false);
                    break;
                }

                Console.WriteLine($"Unknown command '{parts[0]}'. Type /help.");
                // Unknown commands are reported along with the built-in names stripped of their
                // slash; the reporter may be null when the host has none.
                SelfImprovementCapture.UnknownCommand(
                    Services?.GetService(typeof(SelfImprovementReporter)) as SelfImprovementReporter, line,
                    BuiltInCommands.Select(c => c.TrimStart('/')), _conversationId);
                break;
            }
        }

        return true;
    }

    /// <summary>
    /// Used by /sessions and by /resume &lt;n&gt;, so the numbers printed by one match the indexes
    /// used by the other.
    /// </summary>
    private async Task<IReadOnlyList<WorkspaceSessionInfo>> RecentSessionsAsync()
    {
        if (_runner.Sessions is not { } catalog)
        {
            return [];
        }

        var all = await catalog.ListAsync(_repoRoot).ConfigureAwait(false);
        // Only top-level sessions, those without a parent, newest first, limited to 15.
        return all.Where(s => s.ParentSessionId == null).OrderByDescending(s => s.LastActivityUtc).Take(15).ToList();
    }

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
            // A star marks the current conversation. Numbers are one-based and right-aligned to
            // three places, followed by the first eight characters of the id.
            var marker = session.Id == _conversationId ? "*" : " ";
            Console.WriteLine(
                $"{marker}{i + 1,3}. {session.Id[..Math.Min(8, session.Id.Length)]}  {session.LastActivityUtc.ToLocalTime():yyyy-MM-dd HH:mm}  {Truncate(session.Title, 60)}{(session.Temporary ? "  (temporary)" : "")}");
        }
    }

    /// <summary>
    /// Switches to a saved session chosen by its number in the recent list or by an id prefix.
    /// </summary>
    private async Task ResumeAsync(string selector)
    {
        var recent = await RecentSessionsAsync().ConfigureAwait(false);
        WorkspaceSessionInfo? target = null;
        // A number counts only when it is within the recent list. "20" with 15 sessions falls
        // through and is tried as an id prefix.
        if (int.TryParse(selector, out var number) && number >= 1 && number <= recent.Count)
        {
            target = recent[number - 1];
        }
        else if (_runner.Sessions is { } catalog)
        {
            // Ids can be pasted in full, or matched by their short prefix shown above.
            var all = await catalog.ListAsync(_repoRoot).ConfigureAwait(false);
            // The prefix search covers every session of the repository, including child sessions
            // left out of the numbered list, and ignores case.
            var matches = all.Where(s => s.Id.StartsWith(selector, StringComparison.OrdinalIgnoreCase)).ToList();
            // Exactly one match is taken; several matches ask for more of the id, and none ends as
            // not found below.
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

        // Resuming the current session is refused so its in-memory state is not thrown away.
        if (target.Id == _conversationId)
        {
            Console.WriteLine("That is the current session.");
            return;
        }

        // In-memory conversation state is dropped; the transcript is restored for the next message.
        await _runner.ForgetConversationAsync(_conversationId).ConfigureAwait(false);
        // The lane is pin-free after resuming, and the session's saved lane is used only if it
        // still resolves; otherwise the current lane stays.
        _conversationId = target.Id;
        _explicitLane = false;
        var lane = target.LaneName;
        if (lane is not null && _orchestrator.ResolveLane(lane) is not null)
        {
            _lane = lane;
        }

        Console.WriteLine(
            $"Resumed session {target.Id[..Math.Min(8, target.Id.Length)]} \"{target.Title}\" (last activity {target.LastActivityUtc.ToLocalTime():g}). The earlier transcript is restored for the next message.");
    }

    /// <summary>
    /// Prints usage reported during this process, then the host tracker's history when one is
    /// registered.
    /// </summary>
    private async Task PrintCostAsync()
    {
        // Tokens are shown only when reported; cost is optional within that. Example: "This
        // process: 12,345 reported tokens, $0.0123 reported cost."
        Console.WriteLine(_runner.SessionTokens is { } tokens
            ? $"This process: {tokens:N0} reported tokens"
              + (_runner.SessionCostUsd is { } usd ? $", ${usd:0.0000} reported cost" : ", no cost reported") + "."
            : "This process: no provider usage reported yet (subscription CLIs do not always report).");

        if (Services?.GetService(typeof(ILlmUsageTracker)) is not ILlmUsageTracker tracker)
        {
            return;
        }

        try
        {
            // "Today" is the current UTC date, so the day boundary follows UTC rather than local
            // time.
            var today = await tracker.GetCostSummaryAsync(null, DateTime.UtcNow.Date).ConfigureAwait(false);
            var all = await tracker.GetCostSummaryAsync().ConfigureAwait(false);
            Console.WriteLine(
                $"Tracked API usage today: {today.TotalRequests:N0} requests, {today.TotalTokens:N0} tokens, ${today.TotalCost:0.0000}.");
            Console.WriteLine(
                $"Tracked API usage overall: {all.TotalRequests:N0} requests, {all.TotalTokens:N0} tokens, ${all.TotalCost:0.0000}.");
            // Only the five models with the highest overall cost are listed.
            foreach (var (model, cost) in all.CostByModel.OrderByDescending(kv => kv.Value).Take(5))
            {
                Console.WriteLine($"  {model,-40} ${cost:0.0000}");
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine($"Usage history is unavailable: {exception.Message}");
        }
    }

    /// <summary>
    /// A read-only snapshot of the session's state; no command state changes here.
    /// </summary>
    private async Task PrintStatusAsync()
    {
        // "(not saved yet)" appears when there is no catalog or the catalog has no record for this
        // id.
        var session = _runner.Sessions is { } catalog ? await catalog.GetAsync(_conversationId).ConfigureAwait(false) : null;
        Console.WriteLine($"Repository:  {_repoRoot}");
        Console.WriteLine(
            $"Session:     {_conversationId}{(session is null ? " (not saved yet)" : $"  \"{session.Title}\"")}");
        Console.WriteLine(
            $"Lane:        {_lane ?? "none"}{(_runner.ModelOverride is { } model ? "  model " + model : "")}");
        Console.WriteLine($"Permissions: {CodingPermissionPolicy.Name(_runner.PermissionMode)}");
        Console.WriteLine(
            $"Plan mode:   {(_runner.PlanMode ? _runner.PlanAwaitingApproval ? "on (plan delivered; /approve)" : "on" : "off")}");
        Console.WriteLine($"Memory:      {(_runner.Temporary ? "off (temporary)" : "on")}");
        Console.WriteLine(
            $"Usage:       {(_runner.SessionTokens is { } tokens ? $"{tokens:N0} reported tokens" : "no usage reported")}{(_runner.SessionCostUsd is { } cost ? $", ${cost:0.0000}" : "")}");
        if (_runner.CompactNextTurn)
        {
            Console.WriteLine("Next turn:   compacts the working context first");
        }

        // Counts agents started under this conversation, finished ones included; without an agent
        // host the count is zero and the line is left out.
        var agents = _runner.Agents?.Team.Children(_conversationId, includeFinished: true) ?? [];
        if (agents.Count > 0)
        {
            Console.WriteLine(
                $"Agents:      {agents.Count(a => !a.IsTerminal)} working, {agents.Count(a => a.IsTerminal)} finished (/agents)");
        }
    }

    /// <summary>
    ///   /agents: every agent this session started and how far along each is. Children indent under their parent.
    /// </summary>
    private void PrintAgents()
    {
        if (_runner.Agents is not { } host)
        {
            Console.WriteLine("Agents are unavailable in this host.");
            return;
        }

        // Only agents started directly by this conversation are roots; deeper levels are added by
        // the recursion below.
        var agents = host.Team.Children(_conversationId, includeFinished: true);
        if (agents.Count == 0)
        {
            Console.WriteLine("This session has started no agents.");
            return;
        }

        // Prints each agent and then, recursively, the agents it started, two spaces deeper per
        // level.
        void Print(IReadOnlyList<AgentRecord> group, int indent)
        {
            foreach (var agent in group)
            {
                // A running agent's time counts up to now and a finished one's up to its finish;
                // an agent with no start time shows 0s.
                var elapsed = agent.StartedUtc is { } started
                    ? (agent.FinishedUtc ?? DateTime.UtcNow) - started
                    : TimeSpan.Zero;
                // Fixed parts come first (short id, lowercased state padded to 11, title cut to
                // 50); lane, agent kind, live activity and worktree branch are appended only when
                // present.
                var line = new StringBuilder()
                    .Append(new string(' ', indent * 2))
                    .Append($"{agent.Id[..Math.Min(8, agent.Id.Length)]}  {agent.State.ToString().ToLowerInvariant(),-11} {Truncate(agent.Title, 50)}")
                    .Append(agent.Agent is null ? "" : $"  [{agent.Agent}]")
                    .Append(agent.Lane is null ? "" : $"  {agent.Lane}")
                    .Append($"  {elapsed.TotalSeconds:0}s, {agent.ToolCalls} tools")
                    .Append(agent.Activity is { } activity && !agent.IsTerminal ? $"  {activity}" : "")
                    .Append(agent.Worktree is { } worktree ? $"  worktree {worktree.Branch}" : "");
                Console.WriteLine(line);
                // Children are asked for by the agent's own id, so the nesting follows parent
                // links however deep they go.
                Print(host.Team.Children(agent.Id, includeFinished: true), indent + 1);
            }
        }

        Print(agents, 0);
    }

    /// <summary>
    /// Lists the external MCP servers configured under the data paths, then whether native CLIs can
    /// reach the host's tools.
    /// </summary>
    private void PrintMcpServers()
    {
        if (DataPaths is null)
        {
            Console.WriteLine("MCP servers are unavailable in this host.");
            return;
        }

        // The store reads from the per-user data paths; without them there is nothing to read.
        var store = new ExternalMcpServersFile(DataPaths);
        var snapshot = store.Read();
        Console.WriteLine($"External MCP servers ({store.Path}):");
        if (snapshot.Servers.Count == 0)
        {
            Console.WriteLine("  none configured (Settings > Connected data in the desktop app, or edit the file)");
        }

        foreach (var server in snapshot.Servers)
        {
            // A server without a URL is launched over stdio. TrimEnd removes the trailing space
            // when it has no arguments.
            var endpoint = server.Url is null
                ? $"stdio {server.Launch?.Command} {string.Join(' ', server.Launch?.Arguments ?? [])}".TrimEnd()
                : $"http {server.Url}";
            Console.WriteLine(
                $"  {server.Name,-20} {endpoint}{(server.Trusted ? "  trusted" : "")}{(server.Required ? "  required" : "")}{(server.BearerTokenReference is null ? "" : "  (bearer from vault)")}");
        }

        // Entries that could not be read are listed rather than silently dropped.
        foreach (var problem in snapshot.Problems)
        {
            Console.WriteLine("  skipped: " + problem);
        }

        // Whether native CLIs can reach the host's tools through the MCP bridge.
        if (Services?.GetService(typeof(Microsoft.Extensions.Options.IOptions<SydeTor.Coding.CodingOptions>))
                is Microsoft.Extensions.Options.IOptions<SydeTor.Coding.CodingOptions> coding
            && coding.Value.NativeAgents is { } natives)
        {
            // Reported as available only when the native-agent options carry a configured MCP
            // server; otherwise the optional reason is added in brackets.
            var bridge = natives.McpServer is { IsConfigured: true }
                ? "available (milevan --mcp-server)."
                : "unavailable" + (natives.McpServerUnavailableReason is { } reason ? $" ({reason})" : "") + ".";
            Console.WriteLine($"Host tool bridge for native CLIs: {bridge}");
        }
    }

    /// <summary>
    ///   /export writes this session's stored transcript as Markdown: to the path given, or otherwise to an exports
    ///   folder under the MileVan data folder (next to the repository when no data folder is wired).
    /// </summary>
    private async Task ExportAsync(string? path)
    {
        // The transcript comes from the agent session store, so hosts without one cannot export.
        if (Services?.GetService(typeof(SydeTor.Agent.ToolUseEngine.IAgentSessionStore))
            is not SydeTor.Agent.ToolUseEngine.IAgentSessionStore store)
        {
            Console.WriteLine("Export is unavailable in this host.");
            return;
        }

        // An empty transcript writes no file.
        var messages = await store.LoadAsync(_conversationId).ConfigureAwait(false);
        if (messages.Count == 0)
        {
            Console.WriteLine("Nothing to export yet.");
            return;
        }

        var session = _runner.Sessions is { } catalog ? await catalog.GetAsync(_conversationId).ConfigureAwait(false) : null;
        var markdown = TranscriptExporter.ToMarkdown(messages, title: session?.Title);
        // Where the target goes: a given path is resolved against the repository root; otherwise a
        // name suggested from the title goes under the data folder's exports, or into the
        // repository root when there is no data folder.
        var target = !string.IsNullOrWhiteSpace(path)
            ? Path.GetFullPath(path, _repoRoot)
            : Path.Combine(
                DataPaths is null ? _repoRoot : Path.Combine(DataPaths.RootDirectory, "exports"),
                TranscriptExporter.SuggestFileName(session?.Title));
        try
        {
            // GetDirectoryName of a full path always has a directory part, so the null-forgiving
            // operator holds; missing folders are created first.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Only I/O and access errors are reported; any other exception propagates to the
            // caller.
            await File.WriteAllTextAsync(target, markdown).ConfigureAwait(false);
            Console.WriteLine($"Exported {messages.Count} messages to {target}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine("Could not write the export: " + exception.Message);
        }
    }

    /// <summary>
    /// Flattens newlines to spaces and trims before measuring. With max 60 a 75-character title
    /// becomes its first 59 characters plus "…". Callers pass a positive max.
    /// </summary>
    private static string Truncate(string text, int max)
    {
        text = text.Replace('\n', ' ').Trim();
        return text.Length <= max ? text : text[..(max - 1)] + "…";
    }

    /// <summary>
    ///   Executes a secret command. Values are never echoed; their names are.
    /// </summary>
    private async Task HandleSecretCommandAsync(string line)
    {
        // Only called once _secrets has been checked for null in HandleCommandAsync.
        var outcome = await _secrets!.HandleCommandAsync(line).ConfigureAwait(false);
        // The outcome either names a secret whose value must be typed now, or carries a message to
        // print.
        if (outcome.PromptForValueName is { } pending)
        {
            var value = ReadHidden($"Value for {pending}: ");
            if (value.Length == 0)
            {
                Console.WriteLine("Nothing saved.");
                return;
            }

            // Only the name and its placeholder are echoed back, never the value.
            await _secrets.StoreAsync(pending, value).ConfigureAwait(false);
            Console.WriteLine(
                $"Saved {pending}. Reference it as {SecretReference.Placeholder(pending)}; the value is never shown to the model.");
        }
        else if (outcome.Message is { } message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    ///   Reads a value without echoing it. Redirected input is read as a plain line.
    /// </summary>
    private static string ReadHidden(string prompt)
    {
        Console.Write(prompt);
        // Console.ReadKey cannot read from redirected input, so piped input is read as an ordinary
        // trimmed line.
        if (Console.IsInputRedirected)
        {
            return Console.ReadLine()?.Trim() ?? "";
        }

        var buffer = new StringBuilder();
        while (true)
        {
            // Intercepting keeps the key from being echoed to the screen.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }

            // Backspace removes the last collected character; pressed on an empty buffer it does
            // nothing.
            if (key.Key == ConsoleKey.Backspace)
            {
                if (buffer.Length > 0)
                {
                    buffer.Length--;
                }
            }
            else if (key.KeyChar != '\0')
            {
                // Keys without a character, such as arrows or function keys, report '\0' and are
                // skipped.
                buffer.Append(key.KeyChar);
            }
        }

        Console.WriteLine();
        // A newline is written because Enter was intercepted; the result is trimmed, so a value of
        // only spaces counts as empty.
        return buffer.ToString().Trim();
    }

    /// <summary>
    /// Maps user input, in any case, to the provider ids used in KeyProviders. Several aliases
    /// share an id, for example "anthropic" and "claude". Unknown names give null.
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
        _ => null,
    };

    private void PrintLanes()
    {
        if (_orchestrator.Lanes.Count == 0)
        {
            Console.WriteLine("No lanes configured.");
            return;
        }

        // Listed by priority, with a star on the current lane; names are compared ignoring case.
        foreach (var lane in _orchestrator.Lanes.OrderBy(l => l.Priority))
        {
            var marker = string.Equals(lane.Name, _lane, StringComparison.OrdinalIgnoreCase) ? "*" : " ";
            Console.WriteLine($"{marker} {lane.Name,-12} {lane.Provider}/{lane.Model}  (priority {lane.Priority})");
        }
    }

    /// <summary>
    ///   Custom commands from Markdown files in the repository and the user's data folder; built-in names always win.
    /// </summary>
    private IReadOnlyList<CustomCommand> CustomCommands() => CustomCommandCatalog.Discover(
        _repoRoot, DataPaths?.RootDirectory, BuiltInCommands);

    /// <summary>
    /// Discovery runs again on every call, so commands added while the session runs appear without
    /// a restart.
    /// </summary>
    private CustomCommand? FindCustomCommand(string name) => CustomCommandCatalog.Find(CustomCommands(), name);

    /// <summary>
    ///   Tells the user that this repository defines its own hooks and lets them decide what may run.
    ///   Nothing is installed by cloning a repository, so approving is deliberate and repeated whenever the hook
    ///   file changes. Offered at start-up and by /hooks.
    /// </summary>
    /// <param name="onlyWhenPending">Only ask when the file is there, is well formed, and is not approved yet, so ordinary repositories are not announced.</param>
    private async Task OfferRepositoryHooksAsync(bool onlyWhenPending)
    {
        // Both the hook source and the approval store are needed; missing either one is reported
        // only when the user asked with /hooks.
        var hooks = Services?.GetService(typeof(ICodingHookSource)) as ICodingHookSource;
        if (hooks is null
            || Services?.GetService(typeof(ICodingHookApprovalStore)) is not ICodingHookApprovalStore approvals)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine("Hooks are unavailable in this host.");
            }

            return;
        }

        // A null inspection is treated the same as a repository without a hook definition.
        var inspection = await hooks.InspectRepositoryAsync(_repoRoot).ConfigureAwait(false);
        if (inspection is null || !inspection.Exists)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine("This repository has no .milevan/hooks.json. User hooks live in settings.json under Coding:Hooks.");
            }

            return;
        }

        // A malformed definition is always reported, even at start-up, and leaves repository hooks
        // off.
        if (inspection.Problem is not null)
        {
            Console.WriteLine("Repository hooks are off: " + inspection.Problem);
            return;
        }

        // Approval is tied to the content hash stored below, so an approved definition stops
        // counting as approved once its content changes.
        if (inspection.Approved)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine($"Repository hooks are allowed ({inspection.Hooks.Count}). Edit the file and they need approval again.");
            }

            return;
        }

        // A well-formed definition with no hooks needs no decision.
        if (inspection.Hooks.Count == 0)
        {
            return;
        }

        Console.WriteLine($"{MileVanExtensions.DescribeApprovalRequest(inspection)} [y/N] ");
        // Without an interactive console the question cannot be answered, so hooks stay off rather
        // than waiting on piped input.
        if (Console.IsInputRedirected)
        {
            Console.WriteLine("(not allowed: no interactive answer)");
            return;
        }

        var answer = Console.ReadLine()?.Trim();
        if (string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
        {
            // Stores the approval against the definition's SHA-256, so any change to its content
            // makes the hooks ask again.
            await approvals.ApproveAsync(_repoRoot, inspection.Sha256).ConfigureAwait(false);
            Console.WriteLine("Repository hooks allowed for this content. Any change to the file asks again.");
        }
        else
        {
            Console.WriteLine("Repository hooks stay off. Type /hooks to decide later.");
        }
    }

    /// <summary>
    ///   Offers a repository's permission rules to the user. A deny rule always applies and nothing is asked about
    ///   it; allow rules stay off until the user allows them, and an edit to any of the repository's
    ///   permission files asks again.
    /// </summary>
    /// <param name="onlyWhenPending">Only ask when the repository has rules that need approval, so ordinary repositories are not announced.</param>
    private async Task OfferRepositoryPermissionsAsync(bool onlyWhenPending)
    {
        if (Services is null)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine("Repository permission rules are unavailable in this host.");
            }

            return;
        }

        // The inspection collects the repository's deny and allow rules and whether the allow
        // rules still need approval.
        var inspection = await MileVanPermissions.InspectRepositoryAsync(Services, _repoRoot).ConfigureAwait(false);
        if (!inspection.Exists)
        {
            if (!onlyWhenPending)
            {
                Console.WriteLine(
                    "This repository has no .milevan/settings.json or .claude/settings.json with permission rules. Your own rules live in settings.json under Coding:Permissions.");
            }

            return;
        }

        // Rules that could not be read are listed whenever the repository has permission settings,
        // start-up included.
        foreach (var problem in inspection.Problems)
        {
            Console.WriteLine("Repository permission rules skipped: " + problem);
        }

        // The full rule listing is shown only when the user asked with /permissions.
        if (!onlyWhenPending)
        {
            Console.WriteLine(
                $"Repository deny rules (always applied): {(inspection.Deny.Count == 0 ? "none" : string.Join(", ", inspection.Deny))}");
            Console.WriteLine(
                $"Repository allow rules: {(inspection.Allow.Count == 0 ? "none" : string.Join(", ", inspection.Allow))}{(inspection.Allow.Count == 0 ? "" : inspection.Approved ? " (allowed; edit the files and they need approval again)" : " (not allowed)")}");
        }

        // Deny rules never need approval, so a repository with only deny rules, or with allow
        // rules already approved, is never asked about.
        if (!inspection.NeedsApproval)
        {
            return;
        }

        Console.WriteLine($"{MileVanPermissions.DescribeApprovalRequest(inspection)} [y/N] ");
        if (Console.IsInputRedirected)
        {
            Console.WriteLine("(not allowed: no interactive answer)");
            return;
        }

        // The answer is read before the store is checked; without a store a yes cannot be recorded
        // and the allow rules stay off.
        var answer = Console.ReadLine()?.Trim();
        if (Services.GetService(typeof(ICodingRepositorySettingsApprovalStore))
            is not ICodingRepositorySettingsApprovalStore approvals)
        {
            Console.WriteLine("This host does not store repository permission approvals, so the allow rules stay off.");
            return;
        }

        if (string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase)
            || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
        {
            // Approval is stored against the SHA-256 of the rules, so any edit makes them ask
            // again; as the message says, they apply from the next message.
            await approvals.ApproveAsync(_repoRoot, inspection.Sha256).ConfigureAwait(false);
            Console.WriteLine("Repository allow rules apply from the next message. Any change to the files asks again.");
        }
        else
        {
            Console.WriteLine("Repository allow rules stay off (deny rules still apply). Type /permissions to decide later.");
        }
    }

    private void PrintHelp()
    {
        Console.WriteLine(
            """
            Commands:
              /help                    show this help
              /lanes                   list lanes (* = current)
              /lane <name>             switch the current lane
              /models                  probe providers and list available models
              /keys                    show which provider keys are set (names only)
              /key <provider> [value]  save an API key to the vault (omit the value to type it hidden; brave = web search)
              /secret <name> [value]   save a password/token/key to the vault (omit the value to type it hidden)
              /secrets                 list stored secret names (never values)
              /forget <name>           delete a stored secret
              /import-passwords <csv>  import a browser or password-manager CSV export into the vault
              /undo, /rewind           undo the file changes of the last turn (asks first)
              /compare [--models a,b] [--judge c] <prompt>
                                       send one prompt to several models (lane or lane:model); with a judge they review
                                       each other and may concede, and the judge settles a disagreement (/review = same)
              /model [id|auto]         run the lane with an exact model id (auto = the lane's configured model)
              /mode [auto|ask-risky|ask] permission mode: ask before risky or every side effect
              /plan                    toggle plan mode (investigate read-only, propose a plan); /approve implements it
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

        // Custom commands are discovered again for each /help and listed after the built-in help
        // with where each came from.
        var extensions = CustomCommands();
        if (extensions.Count > 0)
        {
            Console.WriteLine("Custom commands:");
            foreach (var extension in extensions)
            {
                Console.WriteLine($"  /{extension.Name,-23} {extension.Description} ({ExtensionFiles.Label(extension.Source)})");
            }
        }
    }

    /// <summary>
    /// Format "N" gives 32 hexadecimal digits with no hyphens; PrintSessionsAsync and the resume
    /// banner show its first eight.
    /// </summary>
    private static string NewConversationId() => Guid.NewGuid().ToString("N");

    /// <summary>Every slash command, so extensions cannot silently take one over.</summary>
    private static readonly string[] BuiltInCommands =
    [
        "quit", "exit", "q", "help", "?", "lanes", "lane", "models", "keys", "key", "import-passwords",
        "new", "clear", "auto", "secret", "secrets", "forget", "hooks", "undo", "rewind", "review",
        "sessions", "resume", "fork", "plan", "approve", "compact", "cost", "status", "agents", "mcp", "export",
        "model", "mode", "init", "permissions"
    ];
}
