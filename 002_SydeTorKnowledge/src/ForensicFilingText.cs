using SydeTor.Abstractions;

namespace SydeTor.Knowledge;

/// <summary>
/// One paragraph in the forensic first draft, with its heading, kind and the citations it relies on.
/// </summary>
public sealed record FilingParagraph(string Id, string Heading, string Text, string Kind, IReadOnlyList<string> CitationIds);

/// <summary>
/// Evidence anchor for a sentence or table value. <c>Pinpoint</c> names a locator;
/// <c>Quote</c> is the quoted slice covered by the <c>Start</c>/<c>End</c> offsets.
/// </summary>
public sealed record FilingCitation(string Id, string Kind, string Source, string Version, int Start, int End, string Quote, string Pinpoint);

/// <summary>
/// One requirement conclusion in the structured forensic draft, with its explanation and citations.
/// </summary>
public sealed record FilingRequirement(string Category, string Conclusion, string Explanation, IReadOnlyList<string> CitationIds);

/// <summary>
/// A row in the complaint's argument structure: supporting and contrary citations are kept
/// apart, together with the analysis of the contrary record and the requested relief.
/// </summary>
public sealed record FilingArgument(
    string Id,
    string Proposition,
    string Elements,
    IReadOnlyList<string> SupportingCitationIds,
    IReadOnlyList<string> ContraryCitationIds,
    string ContraryAnalysis,
    string RequestedRelief);

/// <summary>
/// An exhibit with its label, source identity, description and authentication.
/// </summary>
public sealed record FilingExhibit(string Label, string SourceIdentity, string Description, string Authentication);
