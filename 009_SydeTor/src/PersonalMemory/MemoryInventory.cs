namespace SydeTor.PersonalMemory;

/// <summary>Where a listed memory stands: recalled, kept but not brought up, an earlier wording, or past its end.</summary>
public enum MemoryItemState
{
    Active,
    Suppressed,
    Superseded,
    Expired,
}

/// <summary>One row of the memory screen: the fact (or an earlier wording of it), its section (its kind), its state, and whether the always-on profile holds it.</summary>
public sealed record MemoryInventoryItem(MemoryFact Fact, string Section, MemoryItemState State, bool InDigest);

/// <summary>A memory an agent inferred, waiting for the person to confirm or dismiss it; it is not recalled until confirmed.</summary>
public sealed record MemoryClaim(string Id, long Version, string Text, MemoryAuthority Authority, MemoryEvidence Evidence, DateTimeOffset ObservedAt);

/// <summary>The profile that agents are given on every turn, as rendered text.</summary>
public sealed record MemoryProfileDigest(string Rendered)
{
    public static MemoryProfileDigest Empty { get; } = new("");

    public bool IsEmpty => Rendered.Length == 0;
}

/// <summary>What the memory screen shows for one scope: the facts with their history, the suggestions, and the profile.</summary>
public sealed record MemoryInventory(IReadOnlyList<MemoryInventoryItem> Items, IReadOnlyList<MemoryClaim> Suggestions, MemoryProfileDigest Digest);

/// <summary>How far a memory can be trusted, in words.</summary>
public static class MemoryTrust
{
    public static string Label(MemoryAuthority authority) => authority switch
    {
        MemoryAuthority.UserStated => "You said this",
        _ => "Inferred",
    };
}

/// <summary>
/// Builds the always-on profile: the current facts the person stated or confirmed, sensitive ones left out, by
/// section and newest first, up to <see cref="MaxCharacters"/>.
/// </summary>
public static class MemoryProfileDigestBuilder
{
    /// <summary>The longest profile, in characters.</summary>
    public const int MaxCharacters = 2000;

    /// <summary>A section's heading: its kind in words.</summary>
    public static string UserFacingTitleFor(string section) => section switch
    {
        "preference" => "Preferences",
        "profile" => "About you",
        "project" => "Projects",
        "" => "Other",
        _ => char.ToUpperInvariant(section[0]) + section[1..],
    };

    /// <summary>The profile from <paramref name="facts"/> (already current and confirmed) and the ids of those it holds.</summary>
    public static (MemoryProfileDigest Digest, IReadOnlySet<string> Included) Build(IEnumerable<MemoryFact> facts)
    {
        var included = new HashSet<string>(StringComparer.Ordinal);
        var text = new System.Text.StringBuilder();
        foreach (var section in facts.Where(f => !f.Sensitive).GroupBy(f => f.Kind).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var heading = (text.Length > 0 ? "\n" : "") + UserFacingTitleFor(section.Key) + ":\n";
            var headed = false;
            foreach (var fact in section.OrderByDescending(f => f.UpdatedAt))
            {
                var line = "- " + fact.Text + "\n";
                if (text.Length + line.Length + (headed ? 0 : heading.Length) > MaxCharacters) continue;
                if (!headed) { text.Append(heading); headed = true; }
                text.Append(line);
                included.Add(fact.Id);
            }
        }
        return (text.Length == 0 ? MemoryProfileDigest.Empty : new(text.ToString().TrimEnd('\n')), included);
    }
}
