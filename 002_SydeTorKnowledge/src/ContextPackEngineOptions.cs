using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>
/// Resides in <c>SydeTor.Knowledge</c> (not <c>Abstractions</c>) on purpose, so that
/// tunables are not in the contracts surface.
/// </summary>
/// <remarks>
/// Each knob is an <c>init</c>-only property; together they form an immutable tuning
/// surface for one engine instance.
/// </remarks>
public sealed class ContextPackEngineOptions
{
    /// <summary>
    /// Safe defaults — <see cref="ContextTemporalFilter.DefaultStrictWindowExemptKinds"/>
    /// (structurally ageless kinds are never clipped) and
    /// <see cref="ContextPackTrimmer.DefaultGroupTagPrefixes"/> (group diversification).
    /// </summary>
    public IReadOnlySet<string> StrictWindowExemptKinds { get; init; }
        = ContextTemporalFilter.DefaultStrictWindowExemptKinds;

    /// <summary>
    /// No default is assigned, so this stays null unless set in an initializer.
    /// </summary>
    public string? LaneDiversificationTagPrefix { get; init; }
    /// <summary>
    /// Assigned values are stored as given; an empty list or null is not rejected here.
    /// </summary>
    public IReadOnlyList<string> GroupDiversificationTagPrefixes { get; init; }
        = ContextPackTrimmer.DefaultGroupTagPrefixes;

    /// <summary>
    /// Both term hooks default to null; no implementation is substituted here.
    /// </summary>
    public IContextTermSuppressionPolicy? TermSuppressionPolicy { get; init; }
    public IContextTermFrequencyProvider? TermFrequencyProvider { get; init; }

    /// <summary>
    /// Wire-character measurer; <c>null</c> = default.
    /// </summary>
    public Func<SydeTor.Abstractions.Context.ContextPack, int>? WireCharacterMeasurer { get; init; }
}
