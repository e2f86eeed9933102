using System.Text;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Scheduling;
using MileVan.Hosting.Supervision;
using SydeTor.Agent.Continual;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Runs one propend through MileVan's real coding agent, in a throwaway git worktree of MileVan itself, and turns
/// the result into something reviewable: a verified commit on its own branch. See core's <c>ISelfImprovementCycleHost</c>
/// for the contract and why both ends are local-only.
///
/// How it reuses, rather than reimplements: the worktree hands the existing daemon a different working root, its tools
/// and their containment, apply-token governance, consent, and the turn loop all work from that root unchanged. Running
/// it as an ordinary conversation buys three more things for free - saved lanes, the turn transcript, and the scheduler's
/// exclusion of other work on that root while the cycle holds the lease (this is what makes "never alongside scheduled
/// jobs" do something).
/// </summary>
/// <param name="preferences">Not edited - the chosen provider/model/profile are read for this one cycle only, so the
/// user's own backend choice is never rewritten to a developer backend as a side effect of self-improving.</param>
public sealed class MileVanSelfImprovementCycleHost(
	WorkspaceSessionCatalog sessions,
	AppPreferencesStore preferences,
	IScheduledRunWorkspaces workspaces,
	SessionWorkspaceOverrides overrides,
	MileVanDataPaths paths,
	Func<SelfImprovementOptions> options,
	ILogger? logger = null,
	string? baseDirectory = null)
	: ISelfImprovementCycleHost
{
	/// <summary>Branches the review queue and the host's own cleanup pass look for.</summary>
	public const string BranchPrefix = "milevan/";

	/// <summary>
	/// Titles carry a marker so a session list distinguishes self-work from the user's own conversations, which sort
	/// side by side there. Readable as-is, without special-casing in every consumer.
	/// </summary>
	public static string SessionTitle(SelfImprovementItem item)
	{
		// Bug items are prefixed "Fix", and every other kind is prefixed "Build".
		var prefix = item.Kind == SelfImprovementKind.Bug ? "🛠 Fix: " : "🛠 Build: ";
		// Long titles are capped at 80 characters including the ellipsis. A 100-character title
		// keeps its first 77 characters plus "...".
		var title = item.Title.Length <= 80 ? item.Title : item.Title[..77] + "...";
		return prefix + title;
	}

	/// <summary>Re-resolved per cycle - a project can be checked out after the host started.</summary>
	public string? ResolveRepositoryRoot() =>
		MileVanSourceRepository.Resolve(options().RepositoryRoot, baseDirectory);

	public async Task<bool> CanRunAsync(SelfImprovementItem item, CancellationToken ct = default)
	{
		if (await RequiresLocalInferenceAsync(item, ct).ConfigureAwait(false))
			return false;

		if (item.GoalRepair is { } repair)
		{
			// The pause flag is short-term memory, so restarting the daemon or changing config clears it. The
			// supervisor record is the durable part of the setting and is denormalized on the goal for normal
			// continual-goal work, so self-work can use the existing row without touching unrelated projects.
			var supervision = new SupervisionStore(paths);
			if (!await supervision.AllowsRepairAsync(repair.GoalId, ct).ConfigureAwait(false))
				return false;

			var goals = new FileCodingGoalStore(paths, null, null);
			var goal = await goals.GetAsync(repair.GoalId, ct).ConfigureAwait(false);
			// The repair is refused if the goal is gone, is local-only, cannot resume now, or has
			// been superseded by a newer goal in its conversation.
			if (goal is null
				|| CodingGoalPayload.Read(goal).LocalInferenceOnly
				|| !repair.CanResume(goal, DateTimeOffset.UtcNow)
				|| (await goals.GetLatestForConversationAsync(goal.PartitionKey, goal.ConversationId, ct)
					.ConfigureAwait(false))?.Id != goal.Id)
			{
				return false;
			}
		}

		return true;
	}

	private async Task<bool> RequiresLocalInferenceAsync(SelfImprovementItem item, CancellationToken ct)
	{
		// This fails closed. An item that recorded no details source and has no unambiguous legacy
		// source is treated as local-only, so CanRunAsync refuses it.
		if (!item.DetailsSourceRecorded && !item.HasUnambiguousLegacySource)
			return true;

		var sourceConversation = item.DetailsSourceRecorded
			? item.DetailsConversationId
			: item.ConversationId;
		// With no source conversation there is no policy or budget to consult, so nothing forces
		// local inference.
		if (sourceConversation is null)
			return false;

		if (await ((ITaskInferenceDestinationPolicy)sessions).RequiresLocalInferenceAsync(sourceConversation, ct).ConfigureAwait(false))
			return true;

		// Any source budget limit, whatever its amount, counts as requiring local inference.
		var sourceBudget = await sessions.ReadBudgetAsync(sourceConversation, ct).ConfigureAwait(false);
		// A future budgeted cloud lane must still fail closed while detail/activation metering is incomplete.
		return sourceBudget.LimitUsd is not null;
	}

	public async Task<SelfImprovementCycleResult> RunAsync(
		SelfImprovementItem item,
		SelfImprovementCycleContext context,
		CancellationToken ct)
	{
		if (!await CanRunAsync(item, ct).ConfigureAwait(false))
			return SelfImprovementCycleResult.Cancelled(
				"The source task or goal no longer allows automatic repair.");

		var sourceConversation = item.DetailsSourceRecorded
			? item.DetailsConversationId
			: item.ConversationId;
		// This is disposed when RunAsync returns. It stays null when no source conversation is
		// known.
		using var sampling = sourceConversation is null
			? null
			: await sessions.OpenUnmeteredAsync(sourceConversation, ct).ConfigureAwait(false);

		var settings = context.Options;
		// Checks are resolved per cycle (not captured at construction) so a build that appears after the host
		// starts - a project still being set up - is picked up on the next pass.
		var checks = settings.Checks.Count > 0
			? settings.Checks
			: SelfImprovementChecks.Discover(context.RepositoryRoot);
		if (checks.Count == 0)
			return SelfImprovementCycleResult.Unverifiable(
				"No build or test commands are known for the source repository. Add them under Coding:SelfImprovement:Checks in settings.json.");

		AgentWorktree worktree;
		try
		{
			worktree = await AgentWorktrees.CreateAsync(
					context.RepositoryRoot,
					paths.WorktreesDirectory,
					"self-improvement-" + item.Id[..Math.Min(8, item.Id.Length)],
					ct,
					BranchPrefix)
				.ConfigureAwait(false);
		}
		catch (InvalidOperationException exception)
		{
			return SelfImprovementCycleResult.Unverifiable(
				"Could not create an isolated worktree: " + exception.Message);
		}

		// This stays false until a verified commit exists. Every earlier exit therefore removes
		// the worktree in the finally, unless cancellation or KeepFailedWorktrees intervenes.
		var keepWorktree = false;
		string? sessionId = null;
		try
		{
			var preferencesNow = preferences.Current;
			var lane = settings.Lane ?? preferencesNow.DefaultLane;
			// Only an explicit model override rides a chosen lane; an ambient model belongs to the default lane and
			// would otherwise leak into an unrelated one.
			var model = settings.Model ?? (settings.Lane is null && preferencesNow.DefaultLane is not null
				? preferencesNow.DefaultModel
				: null);

			var session = await sessions.CreateAsync(
					worktree.WorkingRoot,
					SessionTitle(item),
					lane,
					ct,
					model,
					workingRoot: worktree.WorkingRoot)
				.ConfigureAwait(false);
			sessionId = session.Id;
			await sessions.SetTemporaryAsync(session.Id, true, ct).ConfigureAwait(false);
			context.SessionStarted?.Invoke(session.Id);

			// The turn's read root and mutation boundary are the request's repository snapshot, so tool batches
			// snapshot before awaiting approval or any other external input.
			overrides.Set(session.Id, new CodingWorkspace
			{
				RepositoryRoot = worktree.WorkingRoot,
				LaneName = lane,
				AcceptanceChecks = checks,
			});

			// Hold the runner lease for the whole turn: this is the lock that keeps a scheduled job from running on
			// this root while the cycle edits it, and what lets the Tasks page show the cycle as live.
			var lease = await workspaces.AcquireAsync(worktree.WorkingRoot, session.Id, ct).ConfigureAwait(false);
			var runner = lease.Runner;

			CodingAcceptanceResult? acceptance = null;
			TurnResult result;
			try
			{
				// Asynchronous continuations keep the rest of the cycle from running inline inside
				// the runner's TurnFinished raise.
				var completion = new TaskCompletionSource<TurnResult>(TaskCreationOptions.RunContinuationsAsynchronously);
				void OnFinished(TurnResult finished) => completion.TrySetResult(finished);
				// The handler is subscribed before the send so that a turn which finishes at once
				// is not missed.
				runner.TurnFinished += OnFinished;
				try
				{
					// The completion has no token of its own. A cancelled cycle ends only when the
					// runner raises TurnFinished after Cancel.
					using (ct.Register(runner.Cancel))
					{
						// Local inference may become necessary while queued/deferred; check once more so a
						// paid provider cannot leak its known source work into this throwaway runner.
						if (!await CanRunAsync(item, ct).ConfigureAwait(false))
						{
							// Both finally blocks still run on this return, so the handler, the
							// override and the lease are all released.
							return SelfImprovementCycleResult.Cancelled(
								"The source task or goal no longer allows automatic repair.");
						}

						if (!runner.TrySend(
							SelfImprovementPrompts.Cycle(item, checks),
							lane,
							preferencesNow.Mode,
							preferencesNow.HandOffOnRefusal,
							model,
							origin: TurnOrigin.SelfImprovement(item.Id, settings.AllowNativeLanes)))
						{
							// The general catch below turns this into a NeedsAttention result.
							throw new InvalidOperationException(
								"The cycle's session could not start its turn.");
						}

						result = await completion.Task.ConfigureAwait(false);
						acceptance = runner.Acceptance;
					}
				}
				finally
				{
					// Without this, a later turn on the same runner would still reach this cycle's
					// completion.
					runner.TurnFinished -= OnFinished;
				}
			}
			finally
			{
				// The override and lease are dropped before the result is judged. Change
				// detection, commit and merge therefore run without the lease.
				overrides.Remove(session.Id);
				await lease.ReleaseAsync().ConfigureAwait(false);
			}

			// This is checked before the error and completion checks, so a stopped turn keeps its
			// checkpoint instead of being cleaned up as a failure.
			if (result.Cancelled || ct.IsCancellationRequested)
				return Interrupted(session.Id, Evidence(acceptance, result));

			var evidence = Evidence(acceptance, result);

			if (result.Error is string error)
				return Unverified("The agent turn failed: " + error, evidence, session.Id);
			if (!result.Completed)
				return Unverified("The agent turn ended without completing.", evidence, session.Id);
			if (!await SelfImprovementGit.HasChangesAsync(worktree.Path, ct).ConfigureAwait(false))
				return Unverified("The agent changed no files.", evidence, session.Id);

			// The host runs the DISCOVERED checks, not whatever the agent claims to have run in its summary - the
			// same rule as the coding client's acceptance loop.
			if (acceptance is not { Status: CodingAcceptanceStatus.Passed })
			{
				var problem = acceptance is null
					? "The build and test checks did not run."
					: "Verification failed: " + acceptance.Summary;
				return Unverified(problem, evidence, session.Id);
			}

			var commit = await SelfImprovementGit
				.CommitAllAsync(worktree.Path, SelfImprovementPrompts.CommitMessage(item), ct)
				.ConfigureAwait(false);
			// The point of the exercise: the branch now has a result, so it is kept for review even if publication
			// below is declined or fails - a verified commit must never be thrown away.
			keepWorktree = true;

			var detail = new StringBuilder()
				.Append("Verified: checks passed and the fix is committed on ")
				.Append(worktree.Branch).Append(" (").Append(commit[..Math.Min(10, commit.Length)]).Append(").");

			// Merging into the project's checked-out branch is a separate action with its own branch condition: it
			// only fast-forwards when that branch is exactly where the cycle started.
			var merged = false;
			if (settings.MergeVerifiedFixes)
			{
				// This fast-forwards from BaseCommit, the commit the worktree was created from.
				var (didMerge, summary) = await SelfImprovementGit
					.TryFastForwardAsync(worktree.RepositoryRoot, worktree.Branch, worktree.BaseCommit, ct)
					.ConfigureAwait(false);
				merged = didMerge;
				detail.Append(' ').Append(summary);
				if (didMerge)
				{
					// The branch's commits are now in the checked-out branch, so the worktree that was holding
					// it checked out is redundant - and left behind it would also pin that branch so newer
					// verified work for the same improvement could never fast-forward past it. Best effort: a
					// dirty or locked directory keeps it for whatever review remains.
					var removed = await AgentWorktrees.TryRemoveAsync(worktree, ct, deleteBranch: true)
						.ConfigureAwait(false);
					// The worktree is kept only when removal did not succeed.
					keepWorktree = !removed.Removed;
				}
			}
			else
			{
				detail.Append(" Merge the branch to ship it.");
			}

			return new SelfImprovementCycleResult(
				SelfImprovementCycleOutcome.Verified,
				detail.ToString(),
				evidence,
				worktree.Branch,
				commit,
				keepWorktree ? worktree.Path : null,
				session.Id,
				merged);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			return Interrupted(sessionId);
		}
		catch (Exception exception)
		{
			logger?.LogWarning(exception, "Self-improvement cycle {Item} failed in the host.", item.Id);
			// No evidence is available here, because the failure may have happened before any turn
			// ran.
			return Unverified("The cycle failed: " + exception.Message, null, sessionId);
		}
		finally
		{
			// Cleanup is skipped for kept, cancelled or KeepFailedWorktrees cycles. It uses
			// CancellationToken.None so that it cannot itself be cancelled.
			if (!keepWorktree && !ct.IsCancellationRequested && !settings.KeepFailedWorktrees)
			{
				try
				{
					var problem = await SelfImprovementGit.RemoveWorktreeAsync(
							worktree.RepositoryRoot,
							worktree.Path,
							worktree.Branch,
							deleteBranch: true,
							CancellationToken.None)
						.ConfigureAwait(false);
					if (problem is not null)
						logger?.LogInformation("Kept the cycle worktree {Path}: {Problem}", worktree.Path, problem);
				}
				catch (Exception exception)
				{
					logger?.LogInformation(exception, "Could not remove the cycle worktree {Path}.", worktree.Path);
				}
			}
		}

		// The path is reported only when KeepFailedWorktrees is set, because that is the only case
		// in which the finally leaves the directory in place.
		SelfImprovementCycleResult Unverified(string note, string? evidence, string? session) =>
			new(SelfImprovementCycleOutcome.NeedsAttention, note, evidence, null, null,
				settings.KeepFailedWorktrees ? worktree.Path : null, session, false);

		// This sets the captured keepWorktree, which the finally then reads. It matters when the
		// turn reports Cancelled while ct was not signalled.
		SelfImprovementCycleResult Interrupted(string? session, string? evidence = null)
		{
			// Cancellation destroys the only active checkpoint otherwise. Keep both the worktree and its branch for
			// resume instead of its normal failure cleanup; explicit rejection is the deletion path.
			keepWorktree = true;
			var note = "Interrupted cycle checkpoint retained at " + worktree.Path
				+ " (branch " + worktree.Branch + "). These files are not a verified repair.";
			return new SelfImprovementCycleResult(
				SelfImprovementCycleOutcome.Cancelled,
				"Stopped before the cycle finished. " + note,
				string.IsNullOrWhiteSpace(evidence) ? note : note + Environment.NewLine + evidence,
				worktree.Branch,
				null,
				worktree.Path,
				session,
				false);
		}
	}

	/// <summary>
	/// What the cycle did and whether it verified - the text the user reviews before shipping. Bounded: only the tail
	/// of an oversized check output matters (that is where failures are reported).
	/// </summary>
	private static string Evidence(CodingAcceptanceResult? acceptance, TurnResult result)
	{
		var text = new StringBuilder();
		// A completed turn reads "completed" even if it also reports Cancelled.
		text.Append("Turn: ").Append(result.Completed ? "completed" : result.Cancelled ? "stopped" : "incomplete")
			.Append(", tool calls ").Append(result.ToolCalls)
			.Append(", lanes ").AppendLine(string.Join(" > ", result.LanesUsed));
		if (result.Error is { } error)
			text.Append("Error: ").AppendLine(error);

		if (acceptance is null)
			text.AppendLine("Verification: did not run.");
		else
		{
			text.Append("Verification: ").AppendLine(acceptance.Summary);
			foreach (var check in acceptance.Checks)
			{
				text.Append(check.Passed ? "PASS " : "FAIL ").Append(check.Name);
				if (check.ExitCode is { } code) text.Append(" (exit ").Append(code).Append(')');
				if (check.TimedOut) text.Append(" timed out");
				text.AppendLine();
				if (!check.Passed)
					text.AppendLine(check.Evidence.Length > 2500 ? check.Evidence[^2500..] : check.Evidence);
			}
		}

		if (!string.IsNullOrWhiteSpace(result.FinalText))
		{
			text.AppendLine("Agent summary:");
			// The agent summary is cut to its first 1500 characters plus "...". This is the
			// opposite end from check output, which keeps its tail.
			text.AppendLine(result.FinalText.Length <= 1500 ? result.FinalText : result.FinalText[..1500] + "...");
		}

		return text.ToString().TrimEnd();
	}
}
