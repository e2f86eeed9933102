namespace SydeTor.PersonalMemory;

public sealed partial class PersonalMemoryService
{
    /// <summary>
    /// The scope's memories for the memory screen: inferred facts not yet confirmed as suggestions; the others as
    /// items (current, suppressed or expired, with each earlier wording as a replaced item), marked when the
    /// always-on profile holds them; and that profile.
    /// </summary>
    public async Task<MemoryInventory> GetInventoryAsync(MemoryScope scope, CancellationToken ct = default)
    {
        var document = await _store.ReadAsync(scope, ct).ConfigureAwait(false);
        var now = _time.GetUtcNow();
        var suggestions = document.Facts.Where(f => IsSuggestion(f, now))
            .Select(f => (Fact: f, Evidence: f.Evidence.OrderByDescending(e => e.ObservedAt).FirstOrDefault() ?? new MemoryEvidence("chat-turn", f.CreatedAt)))
            .OrderByDescending(s => s.Evidence.ObservedAt)
            .Select(s => new MemoryClaim(s.Fact.Id, s.Fact.Version, s.Fact.Text, s.Fact.Authority, s.Evidence, s.Evidence.ObservedAt))
            .ToList();
        var facts = document.Facts.Where(f => !IsSuggestion(f, now)).OrderByDescending(f => f.UpdatedAt).ToList();
        var (digest, included) = MemoryProfileDigestBuilder.Build(facts.Where(f => StateOf(f, now) == MemoryItemState.Active));
        var items = new List<MemoryInventoryItem>();
        foreach (var fact in facts)
        {
            items.Add(new(fact, fact.Kind, StateOf(fact, now), included.Contains(fact.Id)));
            items.AddRange(fact.History.Reverse().Select(old =>
                new MemoryInventoryItem(fact with { Text = old, History = [] }, fact.Kind, MemoryItemState.Superseded, false)));
        }
        return new(items, suggestions, digest);
    }

    /// <summary>Makes a suggestion the person's own memory, recalled from now on.</summary>
    public Task<MemoryEditResult> ConfirmSuggestionAsync(MemoryScope scope, string id, long version, CancellationToken ct = default)
        => ChangeAsync(scope, id, version, (f, now) => f with
        {
            Authority = MemoryAuthority.UserStated,
            Confidence = 1,
            Evidence = [.. f.Evidence, new MemoryEvidence("memory-control", now)],
            UpdatedAt = now,
        }, ct);

    /// <summary>Drops a suggestion; its words are not suggested again.</summary>
    public Task<MemoryEditResult> DismissSuggestionAsync(MemoryScope scope, string id, long version, CancellationToken ct = default)
        => ChangeAsync(scope, id, version, null, ct);

    private static bool IsSuggestion(MemoryFact fact, DateTimeOffset now)
        => fact.Authority == MemoryAuthority.Inferred && StateOf(fact, now) == MemoryItemState.Active;

    private static MemoryItemState StateOf(MemoryFact fact, DateTimeOffset now)
        => fact.ExpiresAt is { } expires && expires <= now ? MemoryItemState.Expired
            : fact.Suppressed ? MemoryItemState.Suppressed
            : MemoryItemState.Active;
}
