namespace SydeTor.Coding.Agents;

/// <summary>
/// The tool list an agent role is limited to, carried from the team to the turn as turn metadata,
/// and the admission check made against it.
/// </summary>
public static class CodingAgentTools
{
    /// <summary>Metadata key that carries an agent's allowed tool ids, comma-separated.</summary>
    public const string MetadataKey = "milevan.agent-tools";

    /// <summary>True when <paramref name="toolId"/> is one of the exact ids in <paramref name="allowed"/>.</summary>
    public static bool Admits(IReadOnlyList<string> allowed, string toolId) =>
        allowed.Contains(toolId, StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="metadata"/> with the allowed tools added under <see cref="MetadataKey"/>;
    /// an empty list leaves the metadata as it was.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? Metadata(
        IReadOnlyDictionary<string, string>? metadata, IReadOnlyList<string> allowed)
    {
        if (allowed.Count == 0)
            return metadata;
        var result = metadata is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(metadata, StringComparer.Ordinal);
        result[MetadataKey] = string.Join(',', allowed);
        return result;
    }

    /// <summary>The allowed tool ids carried in <paramref name="metadata"/>, or null when it carries none.</summary>
    public static IReadOnlyList<string>? FromMetadata(IReadOnlyDictionary<string, string>? metadata) =>
        metadata?.TryGetValue(MetadataKey, out var value) == true
            ? value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : null;
}
