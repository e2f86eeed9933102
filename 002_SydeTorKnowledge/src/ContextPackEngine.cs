using System.Diagnostics;

using Microsoft.Extensions.Logging;

using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>
/// Stateless executor for the deterministic context-retrieval plan. Lane order is
/// fixed by the plan, not by graph results or model output.
/// </summary>
public sealed class ContextPackEngine : IContextPackEngine
{
	private readonly IReadOnlyList<IContextRetrievalLane> _lanes;

	private readonly IContextCollectionFreshnessProvider? _freshnessProvider;

	private readonly IContextPackAuditService? _auditor;

	private readonly IContextPackRepairService? _repairService;

	private readonly IContextSourceRevalidationService? _revalidationService;

	private readonly IReadOnlyList<IContextEngineWarmup> _warmups;

	private readonly ContextPackEngineOptions _options;

	private readonly ILogger? _logger;

	/// <summary>Builds an engine from an injected lane set.</summary>
	/// <exception cref="ArgumentNullException"><paramref name="lanes"/> is null.</exception>
	public ContextPackEngine(
		IEnumerable<IContextRetrievalLane> lanes,
		IContextCollectionFreshnessProvider? freshnessProvider = null,
		IContextPackAuditService? auditor = null,
		IContextPackRepairService? repairService = null,
		IContextSourceRevalidationService? revalidationService = null,
		IEnumerable<IContextEngineWarmup>? warmups = null,
		ContextPackEngineOptions? options = null,
		ILogger? logger = null)
	{
		ArgumentNullException.ThrowIfNull(lanes);
		// The final ordinal Name tie-break makes the execution plan independent of registration
		// order when two lanes share Phase and Order.
		_lanes = [.. lanes
			.OrderBy(static lane => lane.Phase)
			.ThenBy(static lane => lane.Order)
			.ThenBy(static lane => lane.Name, StringComparer.Ordinal)];
		_freshnessProvider = freshnessProvider;
		_auditor = auditor;
		_repairService = repairService;
		_revalidationService = revalidationService;
		// Warmups are captured once, in registration order, and run sequentially.
		_warmups = warmups?.ToArray() ?? [];
		_options = options ?? new ContextPackEngineOptions();
		_logger = logger;
	}

	/// <summary>Immutable execution plan exposed for diagnostics and tests.</summary>
	public IReadOnlyList<IContextRetrievalLane> RegisteredLanes => _lanes;

	/// <summary>
	/// Executes the lane phases in ascending phase order, isolating failing lanes,
	/// applies the temporal, account and kind filters, trims to the budget, records
	/// coverage, audits the pack and fits it to its wire size.
	/// </summary>
	public async Task<ContextPack> BuildContextPackAsync(
		ContextPackRequest request,
		CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		// Reconcile the immutable query plan with its policy envelope before
		// any lane runs: the plan owns the effective evidence ceilings, and the
		// normalized request is what every consumer of the pack will see.
		request = NormalizePlan(request);
		var plan = request.Plan;
		var now = request.Now ?? DateTimeOffset.UtcNow;
		var attempts = new List<ContextLaneAttempt>();
		var laneTimeout = request.Policy.RetrievalLaneTimeout;
		// Null means no per-lane deadline. The range (0, 5 minutes] is checked before warmups run,
		// so an invalid request does no work.
		if (laneTimeout is { } deadline
			&& (deadline <= TimeSpan.Zero || deadline > TimeSpan.FromMinutes(5)))
			throw new ArgumentOutOfRangeException(nameof(request), "RetrievalLaneTimeout must be greater than zero and at most 5 minutes.");

		// Caches and other cold-path work must be complete before lanes run in
		// parallel; they read pre-materialized state rather than racing a build.
		await RunWarmupsAsync(request, ct).ConfigureAwait(false);
		// Corpus term frequencies are looked up once per pack, before lanes run,
		// so every lane weighs terms against the same snapshot. Absence is a safe
		// fallback (no corpus weighting).
		var termSuppression = _options.TermSuppressionPolicy;
		Func<string, bool>? isSuppressed = termSuppression is null ? null : termSuppression.IsSuppressedTerm;
		var termFrequencies = await LoadTermFrequenciesAsync(request, isSuppressed, ct).ConfigureAwait(false);
		var items = new List<ContextItem>();
		var sources = new List<ContextSource>();
		// Phases run one after another, each seeded with everything merged so far; only the lanes
		// inside a phase run concurrently.
		foreach (var phaseLanes in _lanes.GroupBy(static lane => lane.Phase).OrderBy(static group => group.Key))
		{
			var phaseResult = await RunPhaseAsync(
				request,
				plan,
				now,
				items,
				sources,
				attempts,
				[.. phaseLanes],
				termFrequencies,
				ct).ConfigureAwait(false);
			items = phaseResult.Item1;
			sources = phaseResult.Item2;
		}
		ContextTemporalFilter.ApplySourceAccountBoundary(request.Policy, items, sources);
		// The as-of boundary applies only to an explicit request.Now. The UtcNow fallback still
		// serves as the reference time for trimming and coverage.
		if (request.Now is { } asOf)
			items = ContextTemporalFilter.ApplyAsOfBoundary(asOf, items, sources);

		// A bounded explicit window cannot be widened into neighboring evidence.
		if (plan.From is not null || plan.To is not null)
			items = [.. items.Where(i =>
			{
				// Boundary time is the effective time when known, otherwise the
				// observation time; undated items fall outside the window.
				var its = i.EffectiveAt ?? i.ObservedAt;
				// Both bounds are inclusive: with From 10:00 and To 12:00, an item at exactly
				// 12:00 is kept.
				return its is { } t && (plan.From is null || t >= plan.From) && (plan.To is null || t <= plan.To);
			})];
		if (ContextTemporalGrounding.TryResolveRequestWindow(request.Query, request.Now) is { IsStrict: true } strictWindow)
			items = ContextTemporalFilter.FilterItemsForStrictTemporalWindow(items, strictWindow, _options.StrictWindowExemptKinds);
		var kindPrefix = request.Policy.RequiredItemKindPrefix;
		// Null or empty disables the filter. The prefix match is ordinal and case-sensitive.
		if (kindPrefix is { Length: > 0 })
			items = [.. items.Where(item => item.Kind.StartsWith(kindPrefix, StringComparison.Ordinal))];

		// The discriminative-topic coverage gate is applied during trimming unless
		// the request explicitly turns it off through its hints.
		var enableDiscriminativeGate = !request.Hints.TryGetValue(
			                               "context.discriminative-topic-gate",
			                               out var discriminativeGate)
		                               || !string.Equals(discriminativeGate, "off", StringComparison.OrdinalIgnoreCase);
		// The untrimmed list is kept to detect budget limiting and to log dropped items.
		var preTrim = items;
		var trimTrace = _logger?.IsEnabled(LogLevel.Debug) is true
			? message => _logger.LogDebug("{TrimTrace}", message)
			: (Action<string>?)null;
		items = ContextPackTrimmer.TrimToBudget(
			items,
			request.Policy.MaxTokens,
			request.Query,
			now,
			enableDiscriminativeGate,
			trimTrace,
			isSuppressed,
			_options.GroupDiversificationTagPrefixes,
			termFrequencies,
			sources,
			_options.LaneDiversificationTagPrefix);
		// The source cap runs after token trimming and can drop further items.
		items = ContextPackTrimmer.EnforceSourceCap(items, request.Policy.MaxSources);
		if (_logger?.IsEnabled(LogLevel.Debug) is true && preTrim.Count != items.Count)
		{
			var keptIds = items.Select(static i => i.Id).ToHashSet(StringComparer.Ordinal);
			foreach (var dropped in preTrim.Where(i => !keptIds.Contains(i.Id)))
				_logger.LogDebug(
					"Context pack trim dropped {Kind} item {ItemId} (relevance {Relevance:0.00}, {Chars} chars)",
					dropped.Kind,
					dropped.Id,
					dropped.Relevance,
					dropped.Text.Length);
		}
		// Sources are collated after trimming, so a source survives only if a kept item still
		// cites it.
		sources = CollateSources(items, sources, plan, request.Policy);

		// The estimate is taken from the total character count of the kept item texts.
		var estimatedTokens = ContextPackTrimmer.EstimateTokens(items.Sum(static i => i.Text.Length));
		var coverage = await BuildCoverageAsync(
			request,
			plan,
			now,
			items,
			preTrim.Count > items.Count,
			attempts,
			ct).ConfigureAwait(false);
		var pack = new ContextPack
		{
			Purpose = request.Purpose,
			Audience = request.Audience,
			Items = items,
			Sources = sources,
			Policy = request.Policy,
			EstimatedTokens = estimatedTokens,
			Plan = plan,
			Coverage = coverage
		};

		// Audit and repair run before revalidation. The revalidated pack is not re-audited.
		pack = await AuditAndRepairAsync(request, pack, termFrequencies, ct).ConfigureAwait(false);

		// Live source re-validation is opt-in: it runs only when a service is
		// injected, after audit and repair.
		if (_revalidationService is not null)
			pack = await _revalidationService.RevalidateAsync(pack, ct).ConfigureAwait(false);

		// The final pack is fitted to its rendered wire size, measured by the
		// configured measurer or by the default context-pack rendering.
		var measure = _options.WireCharacterMeasurer ?? (static p => KnowledgeContextPackFormatter.Render(p, "context-pack", 1).Length);
		// Fitting comes last so the measured size reflects audit, repair and revalidation output.
		return KnowledgeContextBudget.Fit(pack, measure);
	}

	/// <summary>
	/// Reconciles the normalized query plan with the request policy envelope before
	/// any lane runs. Evidence ceilings have exactly one owner: the immutable query
	/// plan. <see cref="ContextPackRequest.Policy"/> owns scope, sensitivity,
	/// freshness, superseded-exclusion, and output grounding.
	/// </summary>
	public static ContextPackRequest NormalizePlan(ContextPackRequest request)
	{
		// The plan's ceilings overwrite the policy's MaxSources and MaxTokens.
		var plan = KnowledgeQueryPlanPolicy.Normalize(request.Plan, request.Policy, request.Query);

		var policy = request.Policy with
		{
			MaxSources = plan.MaximumSources,
			MaxTokens = plan.MaximumTokens
		};
		// The with-expressions build new records, so the caller's request and policy objects are
		// not modified.
		return request with { Plan = plan, Policy = policy };
	}

	/// <summary>
	/// Runs every registered <see cref="IContextEngineWarmup"/> once, before any lane,
	/// in registration order. A pre-warm that throws is logged and tolerated: warmups are
	/// an acceleration of retrieval, never a dependency of it.
	/// </summary>
	private async Task RunWarmupsAsync(ContextPackRequest request, CancellationToken ct)
	{
		foreach (var warmup in _warmups)
		{
			try
			{
				await warmup.WarmAsync(request, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// Only a caller cancel propagates. A warmup's own internal cancellation is
				// swallowed like any other failure.
				throw;
			}
			catch (Exception ex)
			{
				// A failed pre-warm cannot break the retrieval it only accelerates —
				// lanes fall back to whatever lazy work remains or rebuild per call.
				_logger?.LogDebug(
					ex,
					"Context engine warmup {WarmupType} failed; continuing",
					warmup.GetType().Name);
			}
		}
	}

	private async Task<ContextTermFrequencies?> LoadTermFrequenciesAsync(
		ContextPackRequest request,
		Func<string, bool>? isSuppressed,
		CancellationToken ct)
	{
		if (_options.TermFrequencyProvider is null || String.IsNullOrWhiteSpace(request.Query))
			return null;
		var lookupTerms = ContextQueryAnalyzer.BuildCorpusFrequencyLookupTerms(request.Query, isSuppressed);
		// Queries whose terms are all filtered out skip the provider call entirely.
		if (lookupTerms.Count == 0)
			return null;
		try
		{
			return await _options.TermFrequencyProvider
				.GetTermFrequenciesAsync(request, lookupTerms, ct)
				.ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			_logger?.LogDebug(
				ex,
				"Corpus term-frequency lookup failed; continuing without corpus IDF weighting");
			// A failed lookup is treated the same as absence: the pack is built with no corpus
			// weighting.
			return null;
		}
	}

	/// <summary>
	/// Runs one lane round: per-lane deadline-linked cancellation (the caller's token still wins),
	/// isolated failure attribution, rollback of a failed lane's partial item writes, and
	/// id-based dedup of merged items.
	/// </summary>
	/// <remarks>
	/// Each lane writes into its own copies of the accumulated items/sources, so sibling lanes
	/// never share a list. Results are merged back in lane order.
	/// </remarks>
	private async Task<(List<ContextItem> Items, List<ContextSource> Sources)> RunPhaseAsync(
		ContextPackRequest request,
		ContextQueryPlan plan,
		DateTimeOffset now,
		IReadOnlyList<ContextItem> seedItems,
		IReadOnlyList<ContextSource> seedSources,
		List<ContextLaneAttempt> attempts,
		IReadOnlyList<IContextRetrievalLane> lanes,
		ContextTermFrequencies? termFrequencies,
		CancellationToken ct)
	{
		// Pre-size one bucket per lane so tasks write disjoint references —
		// no two lanes ever share a list, so no interlocking or locking is
		// needed; each task publishes only its own bucket reference.
		var buckets = new (List<ContextItem> Items, List<ContextSource> Sources)[lanes.Count];
		// Every bucket starts as a copy of the same seed, so each lane sees the prior phases'
		// evidence but none of its siblings' results in this phase.
		for (var i = 0; i < lanes.Count; i++)
			buckets[i] = (
				[.. seedItems],
				[.. seedSources]);

		var laneTimeout = request.Policy.RetrievalLaneTimeout;
		var laneAttempts = await Task.WhenAll(lanes.Select((lane, index) => Task.Run(async () =>
		{
			// The linked source lets a lane deadline cancel only this lane. Disposing it after the
			// lane ends releases the CancelAfter timer.
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
			if (laneTimeout is { } budget)
				deadline.CancelAfter(budget);
			return await ObserveLaneAsync(
				lane,
				request,
				plan,
				now,
				seedItems,
				seedSources,
				buckets[index].Item1,
				buckets[index].Item2,
				termFrequencies,
				deadline.Token,
				ct).ConfigureAwait(false);
		}, ct))).ConfigureAwait(false);

		// Merge back in lane order so the result does not depend on which lane
		// finished first. Only each lane's increment beyond its seed is carried
		// over; items are deduplicated by id.
		attempts.AddRange(laneAttempts);

		var mergedItems = new List<ContextItem>(seedItems);
		var mergedSources = new List<ContextSource>(seedSources);
		var itemIds = new HashSet<string>(seedItems.Select(static item => item.Id), StringComparer.Ordinal);
		foreach (var (items, sources) in buckets)
		{
			// Skip(seedItems.Count) treats everything past the seed prefix as this lane's output,
			// so a lane must only append and never remove or reorder seeded items. Items are
			// deduplicated by id with the first lane in order winning; sources are appended
			// unfiltered here and collapsed later in CollateSources.
			foreach (var item in items.Skip(seedItems.Count))
			{
				if (itemIds.Add(item.Id))
					mergedItems.Add(item);
			}
			mergedSources.AddRange(sources.Skip(seedSources.Count));
		}
		return (mergedItems, mergedSources);
	}

	/// <summary>
	/// Executes one lane under its deadline-linked cancellation. The caller's
	/// <paramref name="callerCt"/> is never converted into a deadline: a caller
	/// cancel propagates. A lane that overran its own budget becomes a partial
	/// or timed-out attempt record while preserving what it completed.
	/// A non-cancellation failure rolls back only this lane's own partial writes.
	/// </summary>
	private async Task<ContextLaneAttempt> ObserveLaneAsync(
		IContextRetrievalLane lane,
		ContextPackRequest request,
		ContextQueryPlan plan,
		DateTimeOffset now,
		IReadOnlyList<ContextItem> seedItems,
		IReadOnlyList<ContextSource> seedSources,
		List<ContextItem> items,
		List<ContextSource> sources,
		ContextTermFrequencies? termFrequencies,
		CancellationToken laneCt,
		CancellationToken callerCt)
	{
		// Candidate counts measure only items appended beyond the seed prefix.
		var initialCount = seedItems.Count;
		var stopwatch = Stopwatch.StartNew();
		string? failure = null;
		var round = 0;
		// Lanes report a failure reason and a round through callbacks; the round keeps the highest
		// value reported.
		var lc = new ContextLaneExecutionContext(
			request,
			plan,
			now,
			seedItems,
			seedSources,
			items,
			sources,
			reason => failure = reason,
			r => round = Math.Max(round, r),
			termFrequencies);
		try
		{
			await lane.CollectAsync(lc, laneCt).ConfigureAwait(false);
			var candidates = items.Count - initialCount;
			// Status values: no reported failure gives "completed" (candidates > 0) or "empty". A
			// reported failure with candidates gives "partial"; without candidates the reported
			// reason itself becomes the status. For example, a lane reporting "rate-limited" that
			// added 0 items is recorded with status "rate-limited".
			return new ContextLaneAttempt
			{
				Lane = lane.Name,
				Candidates = candidates,
				Round = round,
				Status = failure is null ? candidates > 0 ? "completed" : "empty" : candidates > 0 ? "partial" : failure,
				Reason = failure
			};
		}
		catch (OperationCanceledException) when (callerCt.IsCancellationRequested)
		{
			// The caller aborted: propagate. Never convert a caller cancel into
			// a deadline that would let the orchestration plane continue.
			throw;
		}
		catch (OperationCanceledException)
		{
			// The lane's own bounded deadline fired. Preserve anything the lane
			// already wrote and record an honest partial attempt.
			var candidates = items.Count - initialCount;
			return new ContextLaneAttempt
			{
				Lane = lane.Name,
				Candidates = candidates,
				Round = round,
				Status = candidates > 0 ? "partial" : "timed-out",
				Reason = "retrieval-deadline"
			};
		}
		catch (Exception ex)
		{
			// Roll back this lane's own partial item writes so the merge never
			// picks up partial evidence this lane left behind.
			items.RemoveRange(initialCount, items.Count - initialCount);
			return new ContextLaneAttempt
			{
				Lane = lane.Name,
				Status = "failed",
				Reason = ex.GetType().Name
			};
		}
		finally
		{
			// The log reports "canceled" whenever the caller token is cancelled, even if the lane
			// finished first.
			_logger?.LogDebug(
				"Context lane {Lane} finished in {ElapsedMs}ms ({CandidateCount} candidates, {Status})",
				lane.Name,
				stopwatch.ElapsedMilliseconds,
				items.Count - initialCount,
				callerCt.IsCancellationRequested ? "canceled" : failure ?? "completed");
		}
	}

	/// <summary>
	/// For each duplicated source id, the newest ObservedAt wins, with ordinal tie-breaks so the
	/// choice is deterministic. SourceVersion is taken from the first non-null in raw arrival
	/// order, not from the chosen row. The result follows the order in which kept items first cite
	/// each source.
	/// </summary>
	private static List<ContextSource> CollateSources(
		IReadOnlyList<ContextItem> items,
		IReadOnlyList<ContextSource> rawSources,
		ContextQueryPlan plan,
		ContextPolicy policy)
	{
		// Multiple lanes may cite the same record. Collapse them to one source
		// record carrying the union of every merged row's fact supports.
		var sourceById = rawSources
			.GroupBy(static source => source.Id, StringComparer.Ordinal)
			.ToDictionary(
				static group => group.Key,
				static group => group.OrderByDescending(static source => source.ObservedAt)
					.ThenBy(static source => source.Kind, StringComparer.Ordinal)
					.ThenBy(static source => source.Title, StringComparer.Ordinal)
					.ThenBy(static source => source.AccountId)
					.ThenBy(static source => source.RecordId, StringComparer.Ordinal)
					.ThenBy(static source => source.Uri, StringComparer.Ordinal)
					.ThenBy(static source => source.Excerpt, StringComparer.Ordinal)
					.First() with
				{
					FactSupports = [.. group.SelectMany(static s => s.FactSupports).Distinct()],
					SourceVersion = group.Select(static s => s.SourceVersion).FirstOrDefault(static v => v is not null)
				},
				StringComparer.Ordinal);

		// Only sources that a kept item still cites survive, stamped with the
		// plan's temporal scope and the policy's sensitivity access.
		return items
			.SelectMany(static item => item.SourceIds)
			.Distinct(StringComparer.Ordinal)
			.Where(sourceById.ContainsKey)
			.Select(sourceId => sourceById[sourceId] with
			{
				TemporalIntent = plan.TemporalIntent,
				EffectiveAt = plan.EffectiveAt,
				KnownAt = plan.KnownAt,
				SensitiveAccess = policy.IncludeSensitive
			})
			.ToList();
	}

	private async Task<ContextCoverage> BuildCoverageAsync(
		ContextPackRequest request,
		ContextQueryPlan plan,
		DateTimeOffset now,
		List<ContextItem> items,
		bool budgetLimited,
		List<ContextLaneAttempt> attempts,
		CancellationToken ct)
	{
		var collections = new List<ContextCollectionFreshness>();
		if (_freshnessProvider is not null)
		{
			try
			{
				var freshness = await _freshnessProvider.GetFreshnessAsync(request, now, ct).ConfigureAwait(false);
				if (freshness.Collections.Count > 0)
					collections.AddRange(freshness.Collections);
				if (freshness.MetadataAttempts is { Count: > 0 })
					attempts.AddRange(freshness.MetadataAttempts);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				throw;
			}
			catch
			{
				// A freshness failure becomes a synthetic attempt in the shared list rather than
				// an exception, so coverage assessment still sees it.
				attempts.Add(new ContextLaneAttempt
				{
					Lane = "collection-status",
					Status = "failed",
					Reason = "metadata-unavailable"
				});
			}
		}

		var (status, stopReason, gaps) = KnowledgeCoveragePolicy.Assess(
			items.Count,
			contestedObservedPresent: items.Any(static i => i.TemporalStatus == "contested"),
			budgetLimited,
			attempts.Select(static a => a.Status),
			collections.Select(static c => c.Status));
		// Missing claim slots join the assessed gaps without ordinal duplicates.
		gaps = [.. gaps.Concat(KnowledgeCoveragePolicy.MissingClaimSlots(plan, items)).Distinct(StringComparer.Ordinal)];

		return new ContextCoverage
		{
			Status = status,
			StopReason = stopReason,
			CollectedAt = now,
			Attempts = [.. attempts],
			Collections = [.. collections],
			Gaps = gaps,
			// Bounded retrieval is a top-k cutoff, not an exhaustive enumeration,
			// so no coverage result supports an absence answer.
			SupportsAbsence = false
		};
	}


	/// <summary>
	/// Audits the certified pack and, if the audit recommends it AND a repair service is
	/// wired, routes the failed pack through bounded repair and re-audits the result.
	/// </summary>
	private async Task<ContextPack> AuditAndRepairAsync(
		ContextPackRequest request,
		ContextPack pack,
		ContextTermFrequencies? termFrequencies,
		CancellationToken ct)
	{
		// Without an auditor the pack carries no Audit and is never repaired, even when a repair
		// service is injected.
		if (_auditor is null)
			return pack;

		try
		{
			var audit = _auditor.Audit(request, pack, termFrequencies);
			var auditedPack = pack with { Audit = audit };
			// Repair runs at most once. The re-audited result is returned even if it still fails,
			// so there is no repair loop.
			if (!audit.ShouldAttemptRepair || _repairService is null)
				return auditedPack;

			var repaired = await _repairService.RepairAsync(
				request,
				auditedPack,
				audit,
				ct).ConfigureAwait(false);
			var repairedAudit = _auditor.Audit(request, repaired, termFrequencies);
			return repaired with { Audit = repairedAudit };
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Do not present an unaudited warm-path pack as certified. Preserve
			// identity and provenance, but make the failed audit machine-visible.
			_logger?.LogWarning(
				ex,
				"Context-pack audit/repair failed; returning an explicitly failed audit receipt");
			// The unrepaired input pack is returned. Any partial repair is discarded together with
			// the failed audit.
			return pack with
			{
				Audit = new ContextPackAuditResult
				{
					Score = 0,
					Passed = false,
					ShouldAttemptRepair = false,
					Issues =
					[
						new ContextPackAuditIssue
						{
							Code = "context-audit-execution-failed",
							Severity = ContextPackAuditSeverity.Hard,
							Message = $"Context-pack auditing failed with {ex.GetType().Name}; the pack is not certified."
						}
					]
				}
			};
		}
	}

}
