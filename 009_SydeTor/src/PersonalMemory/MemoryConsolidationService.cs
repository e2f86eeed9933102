/*
 * Tidies stored memory documents, one scope at a time, under the write gate it shares with
 * PersonalMemoryService. ConsolidatePendingAsync walks the store's scopes and hands each to
 * ConsolidateAsync. ConsolidateAsync reads the document, drops expired facts, and merges facts
 * with equal word fingerprints into the earliest-created one. It then trims an oversized scope by
 * removing its oldest unsuppressed inferred facts and writes the document back with Revision and
 * ConsolidatedRevision made equal, so an unchanged scope is skipped on the next non-sweep pass.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.PersonalMemory;

/// <summary>What one consolidation pass did to one scope.</summary>
public sealed record MemoryConsolidationReport(
    MemoryScope Scope,
    bool Skipped,
    int Added = 0,
    int Updated = 0,
    int Superseded = 0,
    int Expired = 0,
    int Rejected = 0,
    int AwaitingConfirmation = 0,
    int AwaitingCorroboration = 0,
    bool LlmUsed = false,
    string? LlmError = null);

/// <summary>
/// Tidies memories while the person is away: facts with the same words are merged into the
/// oldest (their evidence joined), expired facts are dropped on a time sweep, and a scope over
/// <see cref="PersonalMemoryOptions.MaxFacts"/> loses its oldest inferred facts. A scope is
/// pending when it changed since its last pass.
/// </summary>
public sealed class MemoryConsolidationService
{
    private readonly IPersonalMemoryStore _store;
    private readonly PersonalMemoryOptions _options;
    private readonly IPersonalMemoryAvailability _availability;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public MemoryConsolidationService(IPersonalMemoryStore store, PersonalMemoryOptions options, IPersonalMemoryAvailability availability,
        ILlmRouter? router = null, TimeProvider? time = null, ILogger<MemoryConsolidationService>? logger = null, PersonalMemoryWriteGate? gate = null)
    {
        _store = store;
        _options = options;
        _availability = availability;
        _time = time ?? TimeProvider.System;
        _logger = (ILogger?)logger ?? NullLogger.Instance;
        // Without a gate passed in, a new one is made, and it serializes only the writes of this
        // service and of any PersonalMemoryService built on it.
        Gate = gate ?? new PersonalMemoryWriteGate();
    }

    /// <summary>The gate every memory write of this service and <see cref="PersonalMemoryService"/> takes.</summary>
    public PersonalMemoryWriteGate Gate { get; }

    /// <summary>Consolidates up to <paramref name="maxScopes"/> pending scopes; with <paramref name="sweep"/> every scope is checked for expired facts.</summary>
    public async Task<IReadOnlyList<MemoryConsolidationReport>> ConsolidatePendingAsync(int maxScopes, bool sweep, CancellationToken ct = default)
    {
        var reports = new List<MemoryConsolidationReport>();
        foreach (var scope in await _store.ListScopesAsync(ct).ConfigureAwait(false))
        {
            // Skipped reports do not count against the budget, so disabled or unchanged scopes are
            // passed over cheaply; with maxScopes 2, the loop stops on the scope after the second
            // real pass, and with 0 it processes nothing.
            if (reports.Count(r => !r.Skipped) >= maxScopes)
                break;
            reports.Add(await ConsolidateAsync(scope, sweep, ct).ConfigureAwait(false));
        }
        return reports;
    }

    public async Task<MemoryConsolidationReport> ConsolidateAsync(MemoryScope scope, bool sweep, CancellationToken ct = default)
    {
        // Disabled scopes return before the gate is taken, so they never wait on writers.
        if (!_options.Enabled || !await _availability.IsEnabledAsync(scope, ct).ConfigureAwait(false))
            return new(scope, Skipped: true);
        // The gate covers the whole read-modify-write, so a capture or edit cannot be written
        // between the read and the write below and then lost.
        using var _ = await Gate.EnterAsync(ct).ConfigureAwait(false);
        var document = await _store.ReadAsync(scope, ct).ConfigureAwait(false);
        // Equal revisions mean nothing changed since the last pass; sweep still runs so facts that
        // expired with the clock alone get dropped.
        if (document.Revision == document.ConsolidatedRevision && !sweep)
            return new(scope, Skipped: true);

        var now = _time.GetUtcNow();
        var kept = new List<MemoryFact>();
        int superseded = 0, updated = 0, expired = 0;
        // Creation order makes the first fact kept for a fingerprint the oldest one, which
        // survives the merge, and leaves kept in creation order for the trim below.
        foreach (var fact in document.Facts.OrderBy(f => f.CreatedAt))
        {
            // A fact whose ExpiresAt equals now already counts as expired.
            if (fact.ExpiresAt is { } expires && expires <= now)
            {
                expired++;
                continue;
            }
            var fingerprint = PersonalMemoryService.Fingerprint(fact.Text);
            var index = kept.FindIndex(k => PersonalMemoryService.Fingerprint(k.Text) == fingerprint);
            if (index < 0)
            {
                kept.Add(fact);
                continue;
            }
            var first = kept[index];
            // The survivor keeps its Id, Reference, Text and history; the later fact disappears,
            // and the raised Version makes edits against the survivor's old copy conflict.
            kept[index] = first with
            {
                Evidence = [.. first.Evidence, .. fact.Evidence],
                Authority = first.Authority == MemoryAuthority.UserStated || fact.Authority == MemoryAuthority.UserStated ? MemoryAuthority.UserStated : MemoryAuthority.Inferred,
                Confidence = Math.Max(first.Confidence, fact.Confidence),
                Suppressed = first.Suppressed || fact.Suppressed,
                Version = first.Version + 1,
                UpdatedAt = now,
            };
            superseded++;
            updated++;
        }

        var rejected = 0;
        // Only unsuppressed inferred facts are removed, earliest created first; stated and
        // suppressed facts stay, so with 503 facts over a limit of 500 and just 2 inferred, 501
        // remain.
        while (kept.Count > _options.MaxFacts && kept.FindIndex(f => f.Authority == MemoryAuthority.Inferred && !f.Suppressed) is var oldest and >= 0)
        {
            kept.RemoveAt(oldest);
            rejected++;
        }

        // The revision rises only when a fact was merged, expired or removed; otherwise the write
        // still runs to record ConsolidatedRevision, e.g. Revision 7 with ConsolidatedRevision 5
        // becomes 7 and 7.
        var revision = superseded + expired + rejected > 0 ? document.Revision + 1 : document.Revision;
        await _store.WriteAsync(scope, document with { Facts = kept, Revision = revision, ConsolidatedRevision = revision }, ct).ConfigureAwait(false);
        _logger.LogDebug("Consolidated a memory scope: {Superseded} merged, {Expired} expired, {Rejected} over the limit.", superseded, expired, rejected);
        return new(scope, false, Updated: updated, Superseded: superseded, Expired: expired, Rejected: rejected);
    }
}
