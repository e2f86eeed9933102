using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Knowledge;

/// <summary>
/// Marks source references as tombstoned and clears their resolved pointers,
/// matching field names case-insensitively.
/// </summary>
public static class SourceReferenceTombstones
{
    /// <summary>
    /// Field names match case-insensitively. Two spellings of one name throw rather than pick one.
    /// A field holding JSON null reads the same as a missing one.
    /// </summary>
    public static JsonNode? Read(JsonObject reference, string name)
    {
        var matches = reference.Where(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1)
        {
            throw new JsonException("Ambiguous source-reference field: " + name + ".");
        }
        return matches.Length == 0 ? null : matches[0].Value;
    }

    public static bool Apply(JsonObject reference, string reason, DateTimeOffset at)
    {
        var changed = false;
        // Only an existing boolean true counts as tombstoned. A false, a string or a missing flag
        // is overwritten, and the reason and time are replaced. A second call keeps the first
        // reason and time.
        if (Read(reference, "IsTombstoned") is not JsonValue flag || !flag.TryGetValue<bool>(out var tombstoned) || !tombstoned)
        {
            Set(reference, "IsTombstoned", JsonValue.Create(true));
            Set(reference, "TombstoneReason", JsonValue.Create(reason));
            Set(reference, "TombstonedAt", JsonValue.Create(at));
            changed = true;
        }

        foreach (var name in new[] { "ResolvedRecordId", "ResolvedUri" })
        {
            // Missing or already-null pointers are left alone and do not count as a change, so
            // repeated calls return false.
            if (Read(reference, name) != null)
            {
                Set(reference, name, null);
                changed = true;
            }
        }
        return changed;
    }

    private static void Set(JsonObject reference, string name, JsonNode? value)
    {
        // Called for its ambiguity check, so a duplicate spelling throws before anything is
        // written.
        Read(reference, name);
        var actual = reference.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Key;
        // A new property is camelCased when the object has a "kind" field; an existing
        // field keeps its spelling instead of creating a duplicate alias.
        var property = actual ?? (reference.ContainsKey("kind") ? char.ToLowerInvariant(name[0]) + name[1..] : name);
        reference[property] = value;
    }
}
