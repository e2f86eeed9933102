using SydeTor.Coding.Comparison;

namespace MileVan.Hosting;

/// <summary>
/// A side-by-side comparison saved in the conversation. A later record of the same comparison
/// replaces <see cref="Comparison"/> in place.
/// </summary>
public sealed class SideBySideComparisonEntry : TranscriptEntry
{
    public required SideBySideComparisonRecord Comparison { get; set; }
}
