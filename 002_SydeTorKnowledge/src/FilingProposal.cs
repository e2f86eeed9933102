/*
 * Defines immutable records for a proposed court filing, its optional page layout and per-source
 * collection decisions, marking required fields so System.Text.Json deserialization throws when
 * any is absent.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Knowledge;

/// <summary>
/// Only the first nine values must be supplied; line numbering and caption splitting default to
/// off, court spacing to zero and caption line spacing to 240.
/// </summary>
public sealed record FilingLayout(
    string FontFamily,
    int FontHalfPoints,
    int PageWidthTwips,
    int PageHeightTwips,
    int TopMarginTwips,
    int BottomMarginTwips,
    int LeftMarginTwips,
    int RightMarginTwips,
    int LineSpacing,
    bool NumberLines = false,
    int CaptionLineSpacing = 240,
    int CourtSpaceBeforeTwips = 0,
    bool SplitCaption = false);

/// <summary>
/// The twelve JsonRequired properties must appear in the JSON, though an explicit null still
/// passes; omitted Layout, contact lines and collection decisions stay null.
/// </summary>
public sealed record FilingProposal(
    [property: JsonRequired] string Court,
    [property: JsonRequired] string CaseNumber,
    [property: JsonRequired] string Caption,
    [property: JsonRequired] string FilingType,
    [property: JsonRequired] string FilingParty,
    [property: JsonRequired] string Capacity,
    [property: JsonRequired] string Relief,
    [property: JsonRequired] System.Collections.Generic.IReadOnlyList<FilingParagraph> Paragraphs,
    [property: JsonRequired] System.Collections.Generic.IReadOnlyList<FilingCitation> Citations,
    [property: JsonRequired] System.Collections.Generic.IReadOnlyList<FilingRequirement> Requirements,
    [property: JsonRequired] System.Collections.Generic.IReadOnlyList<FilingArgument> Arguments,
    [property: JsonRequired] System.Collections.Generic.IReadOnlyList<FilingExhibit> Exhibits,
    FilingLayout? Layout = null,
    System.Collections.Generic.IReadOnlyList<string>? FilerContactLines = null,
    System.Collections.Generic.IReadOnlyList<FilingCollectionDecision>? CollectionDecisions = null);

/// <summary>
/// DuplicateOf defaults to null when not given.
/// </summary>
public sealed record FilingCollectionDecision(
    string Source, string Disposition, string Reason, string? DuplicateOf = null);
