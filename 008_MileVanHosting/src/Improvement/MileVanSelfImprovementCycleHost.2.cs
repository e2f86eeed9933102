/*
 * Runs one self-improvement item from start to finish. It picks the build and test checks, creates
 * an isolated git worktree, opens a temporary session in it and sends a single agent turn, then
 * waits for that turn to finish. The turn's outcome is then classified, and the work is committed
 * only when files changed and the checks passed; the branch may then be fast-forwarded. The
 * session's workspace override is set before the turn, and both the override and the workspace
 * lease are released before the result is judged. A final cleanup step removes the worktree unless
 * the fix was verified or failed worktrees are configured to be kept.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using MileVan.Hosting.Scheduling;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Runs one self-improvement cycle in a dedicated worktree with a temporary session, pointed at the
/// MileVan source instead of the active project.
/// </summary>
public sealed class MileVanSelfImprovementCycleHost : ISelfImprovementCycleHost
{
    /// <summary>
    /// Passed to AgentWorktrees.CreateAsync as the prefix for the cycle's branch name.
    /// </summary>
    public const string BranchPrefix = "milevan/";

    private readonly WorkspaceSessionCatalog _sessions;
    private readonly AppPreferencesStore _preferences;
    private readonly IScheduledRunWorkspaces _workspaces;
    private readonly SessionWorkspaceOverrides _overrides;
    private readonly MileVanDataPaths _paths;
    /// <summary>
    /// A delegate, so ResolveRepositoryRoot reads the current options on every call; RunAsync uses
    /// context.Options instead.
    /// </summary>
    private readonly Func<SelfImprovementOptions> _options;
    private readonly ILogger? _logger;
    /// <summary>
    /// Handed to MileVanSourceRepository.Resolve together with the configured repository root.
    /// </summary>
    private readonly string? _baseDirectory;

    public MileVanSelfImprovementCycleHost(
        WorkspaceSessionCatalog sessions,
        AppPreferencesStore preferences,
        IScheduledRunWorkspaces workspaces,
        SessionWorkspaceOverrides overrides,
        MileVanDataPaths paths,
        Func<SelfImprovementOptions> options,
        ILogger? logger = null,
        string? baseDirectory = null)
    {
        _sessions = sessions;
        _preferences = preferences;
        _workspaces = workspaces;
        _overrides = overrides;
        _paths = paths;
        _options = options;
        _logger = logger;
        _baseDirectory = baseDirectory;
    }

    /// <summary>
    /// Titles of up to 80 characters are kept whole; longer ones become the first 77 characters
    /// plus "...", so a 100-character title becomes exactly 80.
    /// </summary>
    public static string SessionTitle(SelfImprovementItem item)
    {
        var prefix = item.Kind == SelfImprovementKind.Defect
            ? "🛠 Fix: "
            : "🛠 Build: ";
        return prefix + (item.Title.Length <= 80 ? item.Title : item.Title[..77] + "...");
    }

    public string ResolveRepositoryRoot() => MileVanSourceRepository.Resolve(_options().RepositoryRoot, _baseDirectory);

    public async Task<SelfImprovementCycleResult> RunAsync(
        SelfImprovementItem item,
        SelfImprovementCycleContext context,
        CancellationToken ct)
    {
        var settings = context.Options;
        // Configured checks take precedence, and discovery runs only when none are configured. If
        // both are empty, the cycle stops here before any worktree or session exists.
        var checks = settings.Checks.Count > 0
            ? settings.Checks
            : SelfImprovementChecks.Discover(context.RepositoryRoot);
        if (checks.Count == 0)
        {
            return SelfImprovementCycleResult.Unverifiable(
                "No build or test commands are known for the source repository. Add them under Coding:SelfImprovement:Checks in settings.json.");
        }

        AgentWorktree worktree;
        try
        {
            // The name uses up to the first 8 characters of the item id, so an id "abc" gives
            // "self-improvement-abc".
            worktree = await AgentWorktrees
                .CreateAsync(
                    context.RepositoryRoot,
                    _paths.WorktreesDirectory,
                    "self-improvement-" + item.Id[..Math.Min(8, item.Id.Length)],
                    ct,
                    BranchPrefix)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException failure)
        {
            // Only InvalidOperationException becomes Unverifiable here; any other exception from
            // worktree creation propagates out of RunAsync.
            return SelfImprovementCycleResult.Unverifiable("Could not create an isolated worktree: " + failure.Message);
        }

        // sessionId stays null until a session exists, so failures before that report no session.
        // verified decides whether the finally block deletes the worktree.
        string? sessionId = null;
        var verified = false;
        SelfImprovementCycleResult outcome;
        try
        {
            var preferences = _preferences.Current;
            var lane = settings.Lane ?? preferences.DefaultLane;
            // An explicit model always wins. Otherwise the preferred default model is used only
            // when the lane itself came from preferences, so a configured lane without a model
            // gets null.
            var model = settings.Model ?? (settings.Lane is null && preferences.DefaultLane is not null ? preferences.DefaultModel : null);
            var session = await _sessions
                .CreateAsync(
                    worktree.WorkingRoot,
                    SessionTitle(item),
                    lane,
                    ct,
                    model,
                    workingRoot: worktree.WorkingRoot)
                .ConfigureAwait(false);
            sessionId = session.Id;
            // The session is marked temporary before the callback is told about it. The override
            // then points the session at the worktree and at these checks.
            await _sessions.SetTemporaryAsync(session.Id, true, ct).ConfigureAwait(false);
            context.SessionStarted?.Invoke(session.Id);
            _overrides.Set(session.Id, new CodingWorkspace { RepositoryRoot = worktree.WorkingRoot, LaneName = lane, AcceptanceChecks = checks });

            var lease = await _workspaces.AcquireAsync(worktree.WorkingRoot, session.Id, ct).ConfigureAwait(false);
            TurnResult result;
            CodingAcceptanceResult? acceptance;
            try
            {
                var runner = lease.Runner;
                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // the thread that raises TurnFinished. The handler is attached before TrySend, so
                // a fast finish is not missed.
                var completion = new TaskCompletionSource<TurnResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnTurnFinished(TurnResult finished) => completion.TrySetResult(finished);
                runner.TurnFinished += OnTurnFinished;
                try
                {
                    // Cancellation only asks the runner to stop; the await below still ends only
                    // when TurnFinished fires.
                    using var stop = ct.Register(runner.Cancel);
                    var accepted = runner.TrySend(
                        SelfImprovementPrompts.Cycle(item, checks),
                        lane,
                        preferences.Mode,
                        preferences.HandOffOnRefusal,
                        model,
                        origin: TurnOrigin.SelfImprovement(item.Id, settings.AllowNativeLanes));
                    // A refused send throws, and the general catch turns this into a NotVerified
                    // result starting with "The cycle failed:".
                    if (!accepted)
                    {
                        throw new InvalidOperationException("The cycle's session could not start its turn.");
                    }
                    result = await completion.Task.ConfigureAwait(false);
                    // Acceptance is read immediately after the turn, while the lease is still
                    // held.
                    acceptance = runner.Acceptance;
                }
                finally
                {
                    runner.TurnFinished -= OnTurnFinished;
                }
            }
            finally
            {
                // The override is removed and the lease released even when the turn throws.
                _overrides.Remove(session.Id);
                await lease.ReleaseAsync().ConfigureAwait(false);
            }

            // Cancellation is checked first, so a cancelled turn reports Cancelled even if it also
            // carries an error.
            if (result.Cancelled || ct.IsCancellationRequested)
            {
                outcome = SelfImprovementCycleResult.Cancelled("Stopped before the cycle finished.", session.Id);
            }
            else
            {
                // The checks below run in a fixed order: turn error, incomplete turn, no file
                // changes, then acceptance. The first one that matches decides the note.
                var evidence = Evidence(acceptance, result);
                if (result.Error is not null)
                {
                    outcome = NotVerified("The agent turn failed: " + result.Error, evidence, session.Id);
                }
                else if (!result.Completed)
                {
                    outcome = NotVerified("The agent turn ended without completing.", evidence, session.Id);
                }
                else if (!await SelfImprovementGit.HasChangesAsync(worktree.Path, ct).ConfigureAwait(false))
                {
                    outcome = NotVerified("The agent changed no files.", evidence, session.Id);
                }
                else if (acceptance is not { Status: CodingAcceptanceStatus.Passed })
                {
                    outcome = NotVerified(acceptance is null
                        ? "The build and test checks did not run."
                        : "Verification failed: " + acceptance.Summary, evidence, session.Id);
                }
                else
                {
                    // verified is set right after committing, so the finally block keeps the
                    // worktree holding the commit. The hash is shown shortened to at most 10
                    // characters.
                    var commit = await SelfImprovementGit.CommitAllAsync(worktree.Path, SelfImprovementPrompts.CommitMessage(item), ct).ConfigureAwait(false);
                    verified = true;
                    var detail = new StringBuilder($"Verified: checks passed and the fix is committed on {worktree.Branch} ({commit[..Math.Min(10, commit.Length)]}).");
                    var merged = false;
                    if (settings.MergeVerifiedFixes)
                    {
                        // Attempts a fast-forward of the source repository to the cycle's branch
                        // from its base commit; mergeDetail is appended whether or not it
                        // succeeds.
                        var (fastForwarded, mergeDetail) = await SelfImprovementGit.TryFastForwardAsync(worktree.RepositoryRoot, worktree.Branch, worktree.BaseCommit, ct).ConfigureAwait(false);
                        merged = fastForwarded;
                        detail.Append(' ').Append(mergeDetail);
                        if (merged)
                        {
                            // The fix is already in the source tree; the detached worktree's
                            // build outputs only take up space.
                            var removed = await AgentWorktrees.TryRemoveAsync(worktree, ct).ConfigureAwait(false);
                            // After a successful removal, verified becomes false, so the result
                            // reports no worktree path.
                            verified = !removed.Removed;
                        }
                    }
                    else
                    {
                        detail.Append(" Merge the branch to ship it.");
                    }
                    // The outcome is Verified whether or not the merge happened; merged reports
                    // which of the two occurred.
                    outcome = new SelfImprovementCycleResult(
                        SelfImprovementCycleOutcome.Verified,
                        detail.ToString(),
                        evidence,
                        worktree.Branch,
                        commit,
                        verified ? worktree.Path : null,
                        session.Id,
                        merged);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this cycle's own token counts as Cancelled; any other
            // OperationCanceledException falls through to the general catch.
            outcome = SelfImprovementCycleResult.Cancelled("Stopped before the cycle finished.", sessionId);
        }
        catch (Exception failure)
        {
            _logger?.LogWarning(failure, "Self-improvement cycle {Item} failed in the host.", item.Id);
            // Host failures carry no evidence, because no turn result is available.
            outcome = NotVerified("The cycle failed: " + failure.Message, null, sessionId);
        }
        finally
        {
            // Cleanup uses CancellationToken.None so it still runs after cancellation. A returned
            // problem or an exception is only logged, leaving the worktree on disk.
            if (!verified && !settings.KeepFailedWorktrees)
            {
                try
                {
                    var problem = await SelfImprovementGit
                        .RemoveWorktreeAsync(worktree.RepositoryRoot, worktree.Path, worktree.Branch, force: true, CancellationToken.None)
                        .ConfigureAwait(false);
                    if (problem is not null)
                    {
                        _logger?.LogInformation("Kept the cycle worktree {Path}: {Problem}", worktree.Path, problem);
                    }
                }
                catch (Exception failure)
                {
                    _logger?.LogInformation(failure, "Could not remove the cycle worktree {Path}.", worktree.Path);
                }
            }
        }

        return outcome;

        // A local function that captures settings and worktree. It reports the worktree path only
        // when failed worktrees are kept, since otherwise cleanup deletes it.
        SelfImprovementCycleResult NotVerified(string note, string? evidence, string? session) => new(
            SelfImprovementCycleOutcome.NotVerified,
            note,
            evidence,
            null,
            null,
            settings.KeepFailedWorktrees ? worktree.Path : null,
            session,
            false);
    }

    /// <summary>What the check runs observed — enough for the operator to judge the result.</summary>
    private static string Evidence(CodingAcceptanceResult? acceptance, TurnResult result)
    {
        // The report lists the turn summary line, any error, the verification summary with one
        // line per check, and then the agent's final text.
        var builder = new StringBuilder();
        // The status word prefers "completed", then "stopped", then "incomplete"; the lanes are
        // joined in order with " > ".
        builder.Append("Turn: ").Append(result.Completed ? "completed" : result.Cancelled ? "stopped" : "incomplete")
            .Append(", tool calls ").Append(result.ToolCalls).Append(", lanes ").AppendLine(string.Join(" > ", result.LanesUsed));
        if (result.Error is not null)
        {
            builder.Append("Error: ").AppendLine(result.Error);
        }
        if (acceptance is null)
        {
            builder.AppendLine("Verification: did not run.");
        }
        else
        {
            builder.Append("Verification: ").AppendLine(acceptance.Summary);
            foreach (var check in acceptance.Checks)
            {
                builder.Append(check.Passed ? "PASS " : "FAIL ").Append(check.Name);
                if (check.ExitCode is { } code)
                {
                    builder.Append(" (exit ").Append(code).Append(')');
                }
                if (check.TimedOut)
                {
                    builder.Append(" timed out");
                }
                builder.AppendLine();
                if (!check.Passed)
                {
                    // Only failing checks include output, trimmed to the last 2500 characters,
                    // where errors usually appear.
                    builder.AppendLine(check.Evidence.Length > 2500 ? check.Evidence[^2500..] : check.Evidence);
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(result.FinalText))
        {
            builder.AppendLine("Agent summary:");
            // The agent's text is cut to its first 1500 characters, with "..." added when trimmed.
            builder.AppendLine(result.FinalText.Length <= 1500 ? result.FinalText : result.FinalText[..1500] + "...");
        }
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }
}
