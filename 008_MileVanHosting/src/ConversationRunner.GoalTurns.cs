/*
 * Runs a conversation's saved coding goal. SendGoalAsync gets the goal snapshot in one of several
 * ways: a fresh start, an email wake, an installed-goal repair, a host admission, a supervised
 * continuation, or a plain Continue. It rejects any continuation whose goal or version no longer
 * matches, stores the snapshot in _goal under _gate, and then relays the orchestrator's turn
 * events. AdmitHostContinuationAsync takes the pending host admission under the same lock.
 * TryRetryGoalAsync checks runner state under _gate and, when the runner is idle, resumes the goal
 * here. When a stale attempt is still marked running, it asks the goal store to continue the saved
 * version and raises Changed.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Supervision;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Supervision;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner
{
	/// <summary>
	/// Starts or continues the conversation's saved goal and relays the
	/// orchestrator's turn events for it.
	/// </summary>
	public async IAsyncEnumerable<TurnEvent> SendGoalAsync(
		CodingTurnRequest request,
		bool start,
		Guid? goalId,
		CodingContinuationContext? correction,
		[EnumeratorCancellation] CancellationToken ct = default)
	{
		var orchestrator = _services.GetRequiredService<CodingGoalOrchestrator>();
		ContinualObjectiveSnapshot? snapshot;
		if (start)
		{
			snapshot = await orchestrator.StartAsync(request, ct).ConfigureAwait(false);
		}
		else
		{
			// Corrections are applied before the snapshot is read or continued, so every branch
			// below sees the updated goal. This runs only when correction is non-null and has at
			// least one update.
			if (correction?.Updates is { Count: > 0 })
			{
				await orchestrator.UpdateAsync(ConversationId, correction.AuthenticatedUserRequest, ct, request.Attachments).ConfigureAwait(false);
			}
			// The metadata value is the expected goal version in invariant-culture text; for
			// example, a saved version 7 matches only "7".
			if (request.Metadata?.TryGetValue("milevan.email-wake", out var expected) == true)
			{
				snapshot = await orchestrator.GetAsync(ConversationId, ct).ConfigureAwait(false);
				// The email owner identity is passed only when the registered store is a
				// FileCodingGoalStore; otherwise CanDispatch receives null.
				if (snapshot == null ||
					!GoalEmailCoordinator.CanDispatch(
						snapshot,
						(_services.GetService<ICodingGoalStore>() as FileCodingGoalStore)?.EmailOwnerProfileIdentity) ||
					snapshot.Version.ToString(CultureInfo.InvariantCulture) != expected)
				{
					throw new InvalidOperationException(
						"This email continuation was superseded. The saved goal and its notifications were retained.");
				}
			}
			else if (request.Metadata?.TryGetValue("milevan.installed-goal-repair", out var expectedShape) == true)
			{
				snapshot = await orchestrator.GetAsync(ConversationId, ct).ConfigureAwait(false);
				if (snapshot == null ||
					snapshot.Status != ContinualObjectiveStatus.Running ||
					snapshot.Version.ToString(CultureInfo.InvariantCulture) != expectedShape)
				{
					throw new InvalidOperationException(
						"The repaired goal changed before continuation. Its saved progress was retained.");
				}
			}
			else if (request.Metadata?.TryGetValue(HostContinuationMetadata, out var admissionIdentity) == true)
			{
				snapshot = await AdmitHostContinuationAsync(
					admissionIdentity,
					goalId,
					orchestrator,
					ct).ConfigureAwait(false);
			}
			else if (request.Metadata?.TryGetValue("milevan.supervisor-version", out var expectedGoal) == true)
			{
				// Re-prove the whole supervised state before spending a model turn:
				// the exact revision, the supervised (not automatic) mode, no
				// unreleased external owner, and a goal that normal continuation
				// admits. Anything superseded fails closed: saved progress survives
				// and current controls are left untouched.
				snapshot = await orchestrator.GetAsync(ConversationId, ct).ConfigureAwait(false);
				// Supervision state is read fresh here instead of being taken from runner fields.
				var store = new SupervisionStore(_services.GetRequiredService<MileVanDataPaths>());
				var currentSupervision = await store.ReadAsync(ct).ConfigureAwait(false);
				// SingleOrDefault throws if more than one supervision entry carries this goal id.
				var goal = currentSupervision.Goals.SingleOrDefault(entry => entry.GoalId == goalId);
				// If the request has no generation entry, GetValueOrDefault yields null, which
				// never equals the generation text, so the request is refused.
				if (snapshot == null ||
					goal == null ||
					currentSupervision.Mode != SupervisionMode.Supervised ||
					currentSupervision.Exit != SupervisorExit.None ||
					(currentSupervision.ExternalOwner != null && !currentSupervision.ExternalOwnerReleased) ||
					currentSupervision.Generation.ToString() != request.Metadata.GetValueOrDefault("milevan.supervisor-generation") ||
					snapshot.Version.ToString() != expectedGoal ||
					!SupervisionPolicy.CanContinue(goal, snapshot, DateTimeOffset.UtcNow))
				{
					throw new InvalidOperationException("The supervised continuation changed. Saved work and current controls were retained.");
				}
			}
			else
			{
				snapshot = await orchestrator.ControlAsync(ConversationId, CodingGoalControl.Continue, ct).ConfigureAwait(false);
			}
			// Every non-start branch passes this final identity check, including the plain
			// Continue path.
			if (snapshot == null || snapshot.Id != goalId)
			{
				throw new InvalidOperationException(
					"The saved goal changed. Check /goal status before resuming.");
			}
		}
		// Publishing the snapshot under _gate lets TryRetryGoalAsync compare _goal's id against a
		// retry request.
		lock (_gate) { _goal = snapshot; }
		await foreach (var turnEvent in orchestrator.RunAsync(request, snapshot!.Id, ct).ConfigureAwait(false))
		{
			yield return turnEvent;
		}
	}

	/// <summary>
	/// Spends the host's admitted continuation: only the admission that names this token and goal,
	/// still admitted and at the goal's admitted version and intent, lets the goal continue.
	/// </summary>
	private async Task<ContinualObjectiveSnapshot?> AdmitHostContinuationAsync(
		string token,
		Guid? goalId,
		CodingGoalOrchestrator orchestrator,
		CancellationToken ct)
	{
		HostContinuationAdmission? admission;
		lock (_gate)
		{
			// One admission is spent by one continuation.
			admission = _hostContinuation;
			// The slot is cleared only on a matching token, so a wrong token leaves the pending
			// admission for its rightful caller.
			if (admission?.Token == token) _hostContinuation = null;
		}
		// The token is checked again because the admission read above may belong to a different
		// token.
		if (admission == null || admission.Token != token || admission.GoalId != goalId)
		{
			throw new InvalidOperationException("This host continuation was not admitted. The saved goal was retained.");
		}
		// The admission is already consumed at this point, so one that has been withdrawn cannot
		// be reused by a later attempt.
		if (!await admission.IsStillAdmitted(ct).ConfigureAwait(false))
		{
			throw new InvalidOperationException("The host continuation was withdrawn before it started. The saved goal was retained.");
		}
		var snapshot = await orchestrator.GetAsync(ConversationId, ct).ConfigureAwait(false);
		// Goal id, version and repair intent must all still equal what the admission captured; any
		// drift refuses the turn.
		if (snapshot == null ||
			snapshot.Id != admission.GoalId ||
			snapshot.Version != admission.Version ||
			GoalRepairLink.Intent(snapshot) != admission.Intent)
		{
			throw new InvalidOperationException("The goal changed before the host continued it. Its saved progress was retained.");
		}
		return snapshot;
	}

	/// <summary>
	/// Returns a success flag with a user-facing message; expected refusals are reported through
	/// the tuple and not thrown.
	/// </summary>
	public async Task<(bool, string)> TryRetryGoalAsync(Guid expectedGoalId, string laneName,
		SydeTor.Coding.Permissions.CodingPermissionMode permissionMode, bool? allowHandOff,
		string? modelOverride, CancellationToken ct)
	{
		var store = _services.GetService<ICodingGoalStore>();
		if (store is null)
		{
			return (false, "The saved goal service is unavailable. Your work is kept.");
		}
		// Looks up the latest saved goal under the fixed "lanverel-code" key for this
		// conversation.
		var saved = await store.GetLatestForConversationAsync("lanverel-code", ConversationId, ct).ConfigureAwait(false);
		if (saved is null || saved.Id != expectedGoalId)
		{
			return (false, "The saved goal changed. Refresh this goal before retrying.");
		}
		lock (_gate)
		{
			if (_disposed)
			{
				return (false, "This work session has closed. Reopen the goal before retrying.");
			}
			if (AwaitingSavedHistory)
			{
				return (false, "Open the saved task before retrying its goal.");
			}
			if (_planMode)
			{
				return (false, "Leave plan mode before retrying this goal.");
			}
			if (GoalEnded(saved))
			{
				return (false, "This goal has already ended. No work was restarted.");
			}
			// An in-flight attempt still owns this runner unless it is this
			// goal's uncancelled attempt whose lease is released and expired.
			if (_running &&
				!(_runningGoal &&
				_goal?.Id == expectedGoalId &&
				_turnCts?.IsCancellationRequested != true &&
				saved.Status is ContinualObjectiveStatus.Running or ContinualObjectiveStatus.Paused &&
				saved.LeaseToken is null && saved.LeaseOwner is null &&
				!(saved.LeaseExpiresAtUtc > DateTimeOffset.UtcNow)))
			{
				// An example that passes: the runner is flagged running for this goal, its token
				// is not cancelled, the status is Paused, and the lease is cleared with an expiry
				// in the past.
				return (false, "This goal is still finishing an attempt. Retry is available once it settles.");
			}
			// When the runner is idle, the saved goal replaces _goal and is resumed in this
			// runner; a false result from ResumeGoal means another operation holds it.
			if (!_running)
			{
				_goal = saved;
				return ResumeGoal(laneName, permissionMode, allowHandOff, modelOverride)
					? (true, "Retry started. Continuing the same saved goal.")
					: (false, "The app is busy finishing another operation. Your goal has not been restarted.");
			}
		}
		// This is reached only for the stale running attempt. The store call is conditioned on
		// saved.Version, so any change since the read makes it return false.
		if (
			!await store.ControlAsync(saved.Id, saved.Version, SydeTor.Coding.Goals.CodingGoalControl.Continue,
				DateTimeOffset.UtcNow, ct).ConfigureAwait(false))
		{
			return (false, "The goal changed while Retry was requested. Its latest state is kept.");
		}
		// Changed is raised only after the store accepts the Continue.
		Changed?.Invoke();
		return (true, "Retry requested. The waiting worker will continue the same saved goal.");
	}
}
