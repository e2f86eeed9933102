/*
 * Captures, recalls and changes a person's memories in the store, one scope document at a time.
 * Captures come from explicit "remember" sentences via RememberAsync and CaptureTurnAsync, or from
 * routed-model extraction via CaptureTurnAsync and CaptureFromTextAsync. Each passes through
 * AddAsync, which cleans and checks the text, then inside the shared write gate refuses duplicates
 * by word fingerprint, skips forgotten wordings unless asked explicitly, and appends the fact.
 * Edits, suppression, confirmation and deletion go through ChangeAsync, which refuses stale
 * versions and records the fingerprint of a deleted fact as forgotten. Recall reads without the
 * gate and ranks facts by words shared with the query.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.PersonalMemory;

/// <summary>
/// Remembers, recalls and changes a person's memories. Only the person's own words are a source:
/// explicit "remember ..." sentences always, and, when a route lane is configured, durable facts a
/// model extracts from the message. Temporary turns and switched-off memory learn nothing.
/// </summary>
public sealed partial class PersonalMemoryService
{
    private readonly IPersonalMemoryStore _store;
    /// <summary>
    /// Only the consolidation service's Gate is used here, so captures, edits and consolidation
    /// never write a document concurrently.
    /// </summary>
    private readonly MemoryConsolidationService _consolidation;
    private readonly PersonalMemoryOptions _options;
    private readonly IPersonalMemoryAvailability _availability;
    private readonly ILlmRouter? _router;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public PersonalMemoryService(IPersonalMemoryStore store, MemoryConsolidationService consolidation, PersonalMemoryOptions options,
        IPersonalMemoryAvailability availability, ILlmRouter? router = null, TimeProvider? time = null, ILogger<PersonalMemoryService>? logger = null)
    {
        _store = store;
        _consolidation = consolidation;
        _options = options;
        _availability = availability;
        _router = router;
        _time = time ?? TimeProvider.System;
        _logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    /// <summary>Stores <paramref name="text"/> as the person's own statement; an equal fact already kept is a duplicate.</summary>
    public async Task<MemoryCaptureResult> RememberAsync(MemoryTurnContext turn, string text, string? kind = null, CancellationToken ct = default)
    {
        // AddAsync does not check Incognito, so each public capture path checks it before calling
        // AddAsync.
        if (turn.Incognito)
            return new(false, false, Reason: "This is a temporary chat; nothing is remembered.");
        return await AddAsync(turn, text, kind, MemoryAuthority.UserStated, 1, explicitRequest: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Learns from a finished turn: each "remember (that) ..." sentence of the person's message, and
    /// the model's extraction when a route is configured. Forgotten facts are not learned again.
    /// </summary>
    public async Task<IReadOnlyList<MemoryCaptureResult>> CaptureTurnAsync(MemoryTurnContext turn, CancellationToken ct = default)
    {
        if (turn.Incognito || string.IsNullOrWhiteSpace(turn.AuthenticatedUserMessage))
            return [];
        var results = new List<MemoryCaptureResult>();
        // Each matched sentence is stored as stated with full confidence; as an explicit request
        // it is stored even if it had been forgotten.
        foreach (Match match in ExplicitRemember().Matches(turn.AuthenticatedUserMessage))
            results.Add(await AddAsync(turn, match.Groups["fact"].Value, null, MemoryAuthority.UserStated, 1, explicitRequest: true, ct).ConfigureAwait(false));
        // The model is asked only when the message held no "remember" sentence, so one such
        // sentence skips extraction for the whole turn.
        if (results.Count == 0)
        {
            // Extracted facts are inferred at confidence 0.6, which keeps them out of recall and
            // shows them as suggestions until confirmed.
            foreach (var fact in await ExtractAsync(turn.AuthenticatedUserMessage, ct).ConfigureAwait(false))
                results.Add(await AddAsync(turn, fact, null, MemoryAuthority.Inferred, 0.6, explicitRequest: false, ct).ConfigureAwait(false));
        }
        return results;
    }

    /// <summary>Offers the facts the routed model finds in <paramref name="text"/> (the person's own words) as inferred memories.</summary>
    public async Task<IReadOnlyList<MemoryCaptureResult>> CaptureFromTextAsync(MemoryTurnContext turn, string text, CancellationToken ct = default)
    {
        if (turn.Incognito)
            return [];
        var results = new List<MemoryCaptureResult>();
        foreach (var fact in await ExtractAsync(text, ct).ConfigureAwait(false))
            results.Add(await AddAsync(turn, fact, null, MemoryAuthority.Inferred, 0.6, explicitRequest: false, ct).ConfigureAwait(false));
        return results;
    }

    /// <summary>The facts that best match <paramref name="query"/> (words in common), newest first on ties; suppressed and expired facts, and inferred ones not yet confirmed, are never recalled.</summary>
    public async Task<IReadOnlyList<MemoryFact>> RecallAsync(MemoryScope scope, string? query, int? limit = null, CancellationToken ct = default)
    {
        if (!await _availability.IsEnabledAsync(scope, ct).ConfigureAwait(false) || !_options.Enabled)
            return [];
        var now = _time.GetUtcNow();
        var words = Words(query);
        var document = await _store.ReadAsync(scope, ct).ConfigureAwait(false);
        return document.Facts
            .Where(f => !f.Suppressed && (f.ExpiresAt is null || f.ExpiresAt > now) && f.Authority == MemoryAuthority.UserStated)
            .Select(f => (Fact: f, Score: words.Count == 0 ? 1 : Words(f.Text).Count(words.Contains)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Fact.UpdatedAt)
            .Take(Math.Clamp(limit ?? _options.MaxRecall, 1, 50))
            .Select(x => x.Fact)
            .ToList();
    }

    /// <summary>Every fact of the scope, suppressed ones included, newest first.</summary>
    public async Task<IReadOnlyList<MemoryFact>> ListAsync(MemoryScope scope, CancellationToken ct = default)
        => (await _store.ReadAsync(scope, ct).ConfigureAwait(false)).Facts.OrderByDescending(f => f.UpdatedAt).ToList();

    /// <summary>Rewords a fact; the old wording is kept in its history.</summary>
    public Task<MemoryEditResult> EditAsync(MemoryScope scope, string id, long version, string text, CancellationToken ct = default)
    {
        // The text is checked before the gate is taken; unlike a capture, an edit does not check
        // whether another fact already has the same words.
        var clean = Clean(text);
        if (clean.Length == 0 || clean.Length > _options.MaxFactCharacters)
            return Task.FromResult(new MemoryEditResult(MemoryEditOutcome.Refused, Detail: $"Use 1 to {_options.MaxFactCharacters} characters."));
        return ChangeAsync(scope, id, version, (f, now) => f with { Text = clean, History = [.. f.History, f.Text], UpdatedAt = now }, ct);
    }

    /// <summary>Keeps a fact listed but stops (or resumes) recalling it.</summary>
    public Task<MemoryEditResult> SetSuppressedAsync(MemoryScope scope, string id, long version, bool suppressed, CancellationToken ct = default)
        => ChangeAsync(scope, id, version, (f, now) => f with { Suppressed = suppressed, UpdatedAt = now }, ct);

    /// <summary>Deletes a fact with its history; automatic capture will not learn the same words again.</summary>
    public Task<MemoryEditResult> ForgetAsync(MemoryScope scope, string id, long version, CancellationToken ct = default)
        => ChangeAsync(scope, id, version, null, ct);

    /// <summary>
    /// The id may be the fact's Id or its short reference such as "m3". A version mismatch returns
    /// Conflict with the current fact so the caller can retry with its Version. A null change
    /// deletes the fact and adds its fingerprint to Forgotten. Any Version the change sets is
    /// overwritten with the old Version plus 1.
    /// </summary>
    private async Task<MemoryEditResult> ChangeAsync(MemoryScope scope, string id, long version, Func<MemoryFact, DateTimeOffset, MemoryFact>? change, CancellationToken ct)
    {
        using var _ = await _consolidation.Gate.EnterAsync(ct).ConfigureAwait(false);
        var document = await _store.ReadAsync(scope, ct).ConfigureAwait(false);
        var fact = document.Facts.FirstOrDefault(f => f.Id == id || f.Reference == id);
        if (fact is null)
            return new(MemoryEditOutcome.NotFound);
        if (fact.Version != version)
            return new(MemoryEditOutcome.Conflict, fact, $"It is now at version {fact.Version}.");
        var now = _time.GetUtcNow();
        var updated = change is null ? null : change(fact, now) with { Version = fact.Version + 1 };
        // The fact is removed by Id and its new copy appended, so an edited fact moves to the end
        // of the document's list.
        var facts = document.Facts.Where(f => f.Id != fact.Id).ToList();
        if (updated is not null)
            facts.Add(updated);
        await _store.WriteAsync(scope, document with
        {
            Facts = facts,
            Forgotten = updated is null ? [.. document.Forgotten, Fingerprint(fact.Text)] : document.Forgotten,
            Revision = document.Revision + 1,
        }, ct).ConfigureAwait(false);
        return new(MemoryEditOutcome.Applied, updated);
    }

    /// <summary>
    /// The on/off and length checks run before the gate is taken. Duplicates are compared against
    /// every fact, suppressed and expired ones included, and a duplicate is reported before the
    /// forgotten check. References come from NextReference and are never reused after a delete.
    /// </summary>
    private async Task<MemoryCaptureResult> AddAsync(MemoryTurnContext turn, string text, string? kind, MemoryAuthority authority,
        double confidence, bool explicitRequest, CancellationToken ct)
    {
        if (!_options.Enabled || !await _availability.IsEnabledAsync(turn.Scope, ct).ConfigureAwait(false))
            return new(false, false, Reason: "Memory is turned off.");
        var clean = Clean(text);
        if (clean.Length == 0)
            return new(false, false, Reason: "There is nothing to remember.");
        if (clean.Length > _options.MaxFactCharacters)
            return new(false, false, Reason: $"Keep a memory under {_options.MaxFactCharacters} characters.");

        var fingerprint = Fingerprint(clean);
        using var _ = await _consolidation.Gate.EnterAsync(ct).ConfigureAwait(false);
        var document = await _store.ReadAsync(turn.Scope, ct).ConfigureAwait(false);
        if (document.Facts.FirstOrDefault(f => Fingerprint(f.Text) == fingerprint) is { } known)
            return new(false, true, known);
        if (!explicitRequest && document.Forgotten.Contains(fingerprint))
            return new(false, false, Reason: "This was forgotten at the person's request.");

        var now = _time.GetUtcNow();
        var fact = new MemoryFact
        {
            Id = Guid.NewGuid().ToString("N"),
            Reference = "m" + document.NextReference,
            Text = clean,
            Kind = string.IsNullOrWhiteSpace(kind) ? "preference" : kind.Trim().ToLowerInvariant(),
            Authority = authority,
            Confidence = confidence,
            Evidence = [new MemoryEvidence("chat-turn", now, turn.ConversationId, Quote(turn.AuthenticatedUserMessage))],
            CreatedAt = now,
            UpdatedAt = now,
        };
        await _store.WriteAsync(turn.Scope, document with
        {
            Facts = [.. document.Facts, fact],
            Forgotten = explicitRequest ? [.. document.Forgotten.Where(f => f != fingerprint)] : document.Forgotten,
            Revision = document.Revision + 1,
            NextReference = document.NextReference + 1,
        }, ct).ConfigureAwait(false);
        return new(true, false, fact);
    }

    /// <summary>Durable facts about the person that the routed model finds in their message, one per line; none without a route or on failure.</summary>
    private async Task<IReadOnlyList<string>> ExtractAsync(string message, CancellationToken ct)
    {
        // Extraction needs a router as well as both a route provider and a model; without any of
        // them, only explicit sentences are captured.
        if (_router is null || string.IsNullOrWhiteSpace(_options.RouteProvider) || string.IsNullOrWhiteSpace(_options.RouteModel))
            return [];
        try
        {
            var response = await _router.ChatWithToolsAsync("personal-memory", new ChatToolUseRequest
            {
                Options = new LlmRouterOptions
                {
                    SourceType = "personal-memory-capture",
                    OverrideProvider = _options.RouteProvider,
                    OverrideModel = _options.RouteModel,
                    MaxTokens = 400,
                    Temperature = 0,
                    RequestCancellationToken = ct,
                },
                Messages =
                [
                    ChatMessage.Text(ChatRole.System, "List lasting facts or preferences the user states about themselves or how they want to be helped, one short sentence per line. Answer NONE when there are none. Never include secrets."),
                    ChatMessage.Text(ChatRole.User, message),
                ],
                Tools = [],
                DisableToolCalls = true,
            }, ct).ConfigureAwait(false);
            // A reply of "- Prefers metric units\n* Works nights\nNONE" gives "Prefers metric
            // units" and "Works nights"; at most five lines are kept.
            return (response.Text ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(l => l.TrimStart('-', '*', ' '))
                .Where(l => l.Length > 0 && !l.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                .Take(5)
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception's type name is logged, and a failure gives no facts; cancellation
            // is not caught and reaches the caller.
            _logger.LogWarning("Personal memory extraction failed ({Error}).", ex.GetType().Name);
            return [];
        }
    }

    internal static string Fingerprint(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(' ', Words(text).Order(StringComparer.Ordinal))))).ToLowerInvariant();

    /// <summary>
    /// Words are lowercased runs of letters and digits longer than one character, so "don't" yields
    /// only "don".
    /// </summary>
    internal static HashSet<string> Words(string? text)
        => WordPattern().Matches((text ?? "").ToLowerInvariant()).Select(m => m.Value).Where(w => w.Length > 1).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Runs of whitespace become one space and trailing periods are replaced by exactly one, so "
    /// likes   tea..  " becomes "likes tea." and "..." becomes empty.
    /// </summary>
    private static string Clean(string text) => Regex.Replace(text ?? "", @"\s+", " ").Trim().TrimEnd('.') is { Length: > 0 } t ? t + "." : "";

    private static string Quote(string message) => message.Length <= 200 ? message : message[..200];

    [GeneratedRegex(@"\bremember(?:\s+that)?\s*:?\s+(?<fact>[^\n]+?)(?=[.!?](?:\s|$)|\n|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExplicitRemember();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordPattern();
}
