/*
 * Resolves an action through the store, turns it away early when a project action is unapproved or
 * a value is missing, then dispatches on its kind to command steps, a Roslyn script, a model
 * prompt or a built-in handler. Every run is kept as a progress record in a bounded newest-first
 * list, which is first inserted by Track and later changed by Update; Update does nothing for a
 * run that is no longer in the list. The list and the map of cancellation sources are shared state
 * and are only touched under one lock. RunChanged is raised after that lock is released.
 */
using System.Diagnostics;
using System.Text;
using SydeTor.Missions;
using SydeTor.Services.Abstractions;

namespace SydeTor.Coding.Actions;

/// <summary>
/// Runs saved actions: a project action only once the person approved its current content, then its command
/// steps (argv only, <c>{name}</c> placeholders from the arguments, <c>{{secret:name}}</c> references from the
/// credential store; a background step goes to the host's background shells), its C# script, its sub-agent
/// prompt through the model callback, or its built-in handler. Each run is reported through
/// <see cref="RunChanged"/> and kept among the <see cref="RecentRuns"/>.
/// </summary>
public sealed class CodingActionRunner(
    ICodingActionStore store,
    CodingActionScriptHost scripts,
    Func<ICredentialStore?> credentials,
    Func<ICodingActionLlmCallback?> llm,
    Func<ICodingActionBackgroundStarter?> background,
    Func<ICodingActionBuiltInHandler?> builtIn)
{
    /// <summary>
    /// Only this many progress records are kept; once the list grows past it, the oldest record is
    /// dropped.
    /// </summary>
    private const int KeptRuns = 50;
    /// <summary>
    /// Guards both _runs and _active, so a run's progress and its cancellation source are seen
    /// together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Ordered newest first because Track inserts at index 0, which is what the FirstOrDefault
    /// lookups rely on.
    /// </summary>
    private readonly List<CodingActionRunProgress> _runs = [];
    /// <summary>
    /// Holds a cancellation source only while a run is executing, keyed by run id; StopAsync works
    /// only on ids found here.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _active = new(StringComparer.Ordinal);

    /// <summary>Raised when a run starts or ends.</summary>
    public event Action<CodingActionRunProgress>? RunChanged;

    /// <summary>The latest runs, newest first.</summary>
    public IReadOnlyList<CodingActionRunProgress> RecentRuns { get { lock (_gate) return [.. _runs]; } }

    /// <summary>The newest run started for <paramref name="sessionId"/>, or null.</summary>
    public CodingActionRunProgress? LatestForSession(string sessionId)
    {
        // Because the list is newest first, the first match is the latest run of that session.
        lock (_gate) return _runs.FirstOrDefault(r => r.SessionId == sessionId);
    }

    /// <summary>The runs still running, newest first.</summary>
    public IReadOnlyList<CodingActionRunProgress> ActiveRuns { get { lock (_gate) return [.. _runs.Where(r => r.IsActive)]; } }

    /// <summary>Whether a run of the action <paramref name="actionId"/> in <paramref name="scope"/> is running.</summary>
    public bool IsActionRunning(string actionId, CodingActionScope scope) => LatestForAction(actionId, scope)?.IsActive == true;

    /// <summary>The newest run of the action <paramref name="actionId"/> in <paramref name="scope"/>, or null.</summary>
    public CodingActionRunProgress? LatestForAction(string actionId, CodingActionScope scope)
    {
        lock (_gate) return _runs.FirstOrDefault(r => r.ActionId == actionId && r.Scope == scope);
    }

    /// <summary>Stops every running run of the action <paramref name="actionId"/> in <paramref name="scope"/>; false when none ran.</summary>
    public async Task<bool> StopByActionAsync(string actionId, CodingActionScope scope)
    {
        string[] running;
        // The ids are copied under the lock so that StopAsync, which takes the same lock, is
        // called outside it.
        lock (_gate) running = [.. _runs.Where(r => r.IsActive && r.ActionId == actionId && r.Scope == scope).Select(r => r.RunId)];
        var stopped = false;
        // The non-short-circuit |= makes every matching run get stopped, and the result is true if
        // any of them was.
        foreach (var runId in running) stopped |= await StopAsync(runId).ConfigureAwait(false);
        return stopped;
    }

    /// <summary>Stops a running run; false when it is not running.</summary>
    public Task<bool> StopAsync(string runId)
    {
        lock (_gate)
        {
            if (!_active.TryGetValue(runId, out var cancel)) return Task.FromResult(false);
            // This only signals the run's token; the run then ends on its own task and is recorded
            // as Cancelled there.
            cancel.Cancel();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Runs an action. A project action whose content is not approved, or a run missing a value its parameters or
    /// <c>{name}</c> placeholders ask for, ends at once as NeedsApproval (with the hash to approve) or NeedsInput
    /// (with the missing parameters); either is kept among the recent runs like any other.
    /// </summary>
    public async Task<CodingActionRunResult> RunAsync(CodingActionRunRequest request, CancellationToken ct = default)
    {
        var runId = Guid.NewGuid().ToString("N");
        var clock = Stopwatch.StartNew();
        var action = await store.GetAsync(request.ActionId, request.Scope, request.RepositoryRoot, ct).ConfigureAwait(false);
        // A missing action is returned as Failed without being tracked or reported, since no
        // progress record exists yet.
        if (action is null)
            return new(runId, CodingActionRunStatus.Failed, "That action no longer exists.", null, null, clock.Elapsed);
        var progress = new CodingActionRunProgress(runId, action.Id, action.Name, request.SessionId, CodingActionRunStatus.Running, DateTime.UtcNow)
        {
            Scope = action.Scope,
            RepositoryRoot = request.RepositoryRoot
        };
        // Only project actions are gated, and the request's bypass flag skips the gate.
        if (action.Scope == CodingActionScope.Project && action.NeedsRepoApproval && !request.BypassRepoApproval)
        {
            var message = $"Approve \"{action.Name}\" from this repository before it runs.";
            // Recorded already finished, with the content hash the person must approve, so a later
            // run can succeed once that hash is approved.
            Track(progress with { Status = CodingActionRunStatus.NeedsApproval, Summary = message, ApprovalSha256 = action.ContentSha256, FinishedUtc = DateTime.UtcNow });
            return new(runId, CodingActionRunStatus.NeedsApproval, message, null, null, clock.Elapsed);
        }
        // This is a case-insensitive copy of the caller's values. A declared default fills a value
        // that is absent or empty: for a parameter "target" with default "staging" and no
        // arguments, target becomes "staging".
        var arguments = new Dictionary<string, string>(request.Arguments ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in action.Definition.Parameters ?? [])
            if (parameter.DefaultValue is { } fallback && string.IsNullOrEmpty(arguments.GetValueOrDefault(parameter.Name)))
                arguments[parameter.Name] = fallback;
        // The check runs after the defaults are applied, so a parameter that has a default is
        // never reported missing.
        var missing = MissingParameters(action.Definition, arguments);
        if (missing.Count > 0)
        {
            var message = $"\"{action.Name}\" needs {string.Join(", ", missing.Select(p => p.Name))}.";
            Track(progress with { Status = CodingActionRunStatus.NeedsInput, Summary = message, MissingParameters = missing, FinishedUtc = DateTime.UtcNow });
            return new(runId, CodingActionRunStatus.NeedsInput, message, null, null, clock.Elapsed);
        }

        // The source is linked to the caller's token, so both StopAsync and the caller's
        // cancellation end the run.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The source is registered before the Running record is reported, so a stop that reacts to
        // that report finds it.
        lock (_gate) _active[runId] = cancel;
        Track(progress);

        CodingActionRunResult result;
        try
        {
            // ExecuteAsync returns a default Elapsed; the real duration is filled in here. It gets
            // the arguments with their defaults applied, not the caller's originals.
            result = await ExecuteAsync(runId, action.Definition, request with { Arguments = arguments }, cancel.Token).ConfigureAwait(false) with { Elapsed = clock.Elapsed };
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // The filter makes only cancellations of this run's own token count as Cancelled; any
            // other OperationCanceledException falls through to Failed.
            result = new(runId, CodingActionRunStatus.Cancelled, $"\"{action.Name}\" was stopped.", null, null, clock.Elapsed);
        }
        catch (Exception error)
        {
            result = new(runId, CodingActionRunStatus.Failed, $"\"{action.Name}\" failed.", null, error.Message, clock.Elapsed);
        }

        // The source is removed before the final record is written, so StopAsync returns false for
        // a run that has ended.
        lock (_gate) _active.Remove(runId);
        // StepLabel is cleared because it only describes an active run.
        Update(runId, run => run with
        {
            Status = result.Status, Output = result.Output ?? "", Summary = result.Message, Error = result.Error,
            StepLabel = null, FinishedUtc = DateTime.UtcNow
        });
        return result;
    }

    /// <summary>The declared parameters without a value, then the <c>{name}</c> placeholders that nothing declares or fills.</summary>
    private static IReadOnlyList<CodingActionParameter> MissingParameters(CodingActionDefinition action, IReadOnlyDictionary<string, string> arguments)
    {
        var declared = action.Parameters ?? [];
        // Placeholders are looked for in every step argument and, for sub-agent actions only, in
        // the prompt text.
        var text = (action.Steps ?? []).SelectMany(step => step.Arguments ?? [])
            .Append(action.Kind == CodingActionKind.SubAgent ? action.Script ?? "" : "");
        // The lookarounds skip doubled braces, so "{{target}}" is not read as a placeholder, while
        // "{branch}" yields "branch". Names already declared are dropped so that they are not
        // counted twice.
        var placeholders = text.SelectMany(t => System.Text.RegularExpressions.Regex.Matches(t, @"(?<!\{)\{([A-Za-z_][A-Za-z0-9_-]*)\}(?!\})"))
            .Select(m => m.Groups[1].Value)
            .Where(name => !declared.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => new CodingActionParameter(name));
        // Declared parameters come first, then undeclared placeholders. For example, with "target"
        // declared, a step argument "{branch}" and arguments {target: "x"}, only branch is
        // missing.
        return declared.Concat(placeholders).Where(p => string.IsNullOrEmpty(arguments.GetValueOrDefault(p.Name))).ToArray();
    }

    /// <summary>Keeps a new run among the recent ones and reports it.</summary>
    private void Track(CodingActionRunProgress run)
    {
        lock (_gate)
        {
            _runs.Insert(0, run);
            if (_runs.Count > KeptRuns) _runs.RemoveAt(_runs.Count - 1);
        }
        // The event is raised after the lock is released, so handlers never run while it is held.
        RunChanged?.Invoke(run);
    }

    /// <summary>Changes a kept run and reports the change.</summary>
    private void Update(string runId, Func<CodingActionRunProgress, CodingActionRunProgress> change)
    {
        CodingActionRunProgress changed;
        lock (_gate)
        {
            var index = _runs.FindIndex(r => r.RunId == runId);
            // A run already pushed out of the kept list is not changed and is not reported.
            if (index < 0) return;
            changed = _runs[index] = change(_runs[index]);
        }
        RunChanged?.Invoke(changed);
    }

    private async Task<CodingActionRunResult> ExecuteAsync(string runId, CodingActionDefinition action, CodingActionRunRequest request, CancellationToken ct)
    {
        // The request has already been given the filled argument copy by RunAsync, so this
        // fallback applies only to direct use.
        var arguments = request.Arguments ?? new Dictionary<string, string>();
        // Commands and scripts run in the working root, else the repository root, else the
        // process's current folder.
        var root = request.WorkingRoot ?? request.RepositoryRoot ?? Directory.GetCurrentDirectory();
        switch (action.Kind)
        {
            case CodingActionKind.CommandSequence:
                // The same secret references are used to expand the arguments and to scrub the
                // output.
                var secrets = new ShellSecretReferences(credentials());
                var output = new StringBuilder();
                var steps = action.Steps ?? [];
                for (var index = 0; index < steps.Count; index++)
                {
                    var step = steps[index];
                    // The label is 1-based, for example "Step 2 of 3: build", and falls back to
                    // the executable when the step has no name.
                    var label = $"Step {index + 1} of {steps.Count}: {step.Name ?? step.Executable}";
                    Update(runId, run => run with { StepLabel = label });
                    var argv = new List<string>();
                    foreach (var argument in step.Arguments ?? [])
                        argv.Add(await secrets.ExpandAsync(Fill(argument, arguments), ct).ConfigureAwait(false) ?? "");
                    if (step.Background)
                    {
                        var starter = background() ?? throw new InvalidOperationException("Background commands are not available here.");
                        // The background starter takes one command string, so any argument
                        // containing a space is wrapped in quotes: "npm" with ["run", "dev
                        // server"] becomes npm run "dev server".
                        var command = string.Join(' ', new[] { step.Executable }.Concat(argv.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
                        // The shell belongs to the session, or to the run when there is none. The
                        // true argument asks the starter to replace an existing shell.
                        var started = await starter.StartAsync(request.SessionId ?? runId, step.Name, command, root, true, ct).ConfigureAwait(false);
                        // A background step records only that it started and goes on at once; it
                        // is never waited for.
                        output.AppendLine($"Started {started.Name ?? step.Executable} in the background ({started.ShellId}).");
                        continue;
                    }
                    var (exit, text) = await RunProcessAsync(step.Executable, argv, root, ct).ConfigureAwait(false);
                    output.Append(secrets.Scrub(text));
                    // A nonzero exit stops the remaining steps and returns Failed along with the
                    // output gathered so far.
                    if (exit != 0)
                        return new(runId, CodingActionRunStatus.Failed, $"{step.Name ?? step.Executable} exited with code {exit}.", output.ToString(), null, default);
                }
                return new(runId, CodingActionRunStatus.Succeeded, $"\"{action.Name}\" finished.", output.ToString(), null, default);
            case CodingActionKind.CSharpScript:
                // The script receives the filled arguments, the resolved root and the run's token
                // as its globals.
                var value = await scripts.RunAsync(action.Script ?? "", new() { Arguments = arguments, WorkingRoot = root, CancellationToken = ct }, ct).ConfigureAwait(false);
                return new(runId, CodingActionRunStatus.Succeeded, $"\"{action.Name}\" finished.", value, null, default);
            case CodingActionKind.SubAgent:
                var model = llm() ?? throw new InvalidOperationException("No model is available for this action.");
                Update(runId, run => run with { LlmCalls = run.LlmCalls + 1, StepLabel = "Asking the model…" });
                // The prompt is the script, else the description, else the name, with placeholders
                // filled; an "input" argument, if present, is sent as the text to work on.
                var answer = await model.CompleteAsync(new CodingActionLlmRequest(Fill(action.Script ?? action.Description ?? action.Name, arguments),
                    arguments.TryGetValue("input", out var input) ? input : null, SessionLane: request.SessionLane, SessionModel: request.SessionModel), ct).ConfigureAwait(false);
                return new(runId, CodingActionRunStatus.Succeeded, $"\"{action.Name}\" answered.", answer, null, default);
            default:
                // Without a registered handler, or when the handler returns null because it does
                // not know the action, the run ends as Blocked.
                var handled = builtIn() is { } handler ? await handler.TryExecuteAsync(action, request, ct).ConfigureAwait(false) : null;
                return handled is null
                    ? new(runId, CodingActionRunStatus.Blocked, $"\"{action.Name}\" is not available here.", null, $"No handler for {action.BuiltInHandler}.", default)
                    : new(runId, handled.Succeeded ? CodingActionRunStatus.Succeeded : CodingActionRunStatus.Failed, handled.Message, handled.Output, handled.Error, default);
        }
    }

    /// <summary>
    /// Each argument replaces the literal text "{key}" with ordinal matching, one key at a time, in
    /// the dictionary's enumeration order.
    /// </summary>
    private static string Fill(string text, IReadOnlyDictionary<string, string> arguments) =>
        arguments.Aggregate(text, (current, pair) => current.Replace("{" + pair.Key + "}", pair.Value, StringComparison.Ordinal));

    private static async Task<(int Exit, string Output)> RunProcessAsync(string executable, IReadOnlyList<string> arguments, string directory, CancellationToken ct)
    {
        // ArgumentList passes each value as its own argument, so no shell quoting is applied.
        var start = new ProcessStartInfo(executable) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"{executable} did not start.");
        // Both streams start reading before the wait, so neither pipe can fill up and stall the
        // process.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }
        // Stdout is followed by stderr as two whole blocks, not interleaved in the order they were
        // written.
        return (process.ExitCode, await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false));
    }
}
