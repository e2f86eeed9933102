/*
 * Checks a proposed court filing against locally stored snapshots of its sources, and turns the
 * filing into Markdown. Validate does not stop at the first problem: it gathers every issue it
 * finds across layout, required fields, citations, paragraphs, requirement categories, arguments
 * and exhibits. The set of citation IDs built in the citation pass is what later cross-references
 * are resolved against. ReviewIds gives each paragraph, requirement and argument a prefixed
 * identity, and ValidateReview checks that a review's reported coverage matches those identities
 * exactly. Render writes the header block, then each paragraph with links to the original sources,
 * and skips any citation it cannot resolve.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Knowledge;

/// <summary>Immutable local capture of a source before it was reformatted for display.</summary>
public sealed record FilingOriginal(
    string Identity,
    string Version,
    string Text,
    string Link,
    DateTimeOffset RetrievedAt,
    bool IsAuthority);

/// <summary>A deterministic defect that must be resolved before court packaging can proceed.</summary>
public sealed record FilingIssue(string Subject, string Reason);

/// <summary>Audit of the disjoint core-tier checks that reviewed the whole proposal.</summary>
public sealed record FilingIndependentReview(
    [property: JsonRequired] IReadOnlyList<string> ReviewedIds,
    [property: JsonRequired] IReadOnlyList<FilingIssue> Issues);

/// <summary>Pure legal-filing consistency checks.</summary>
public static class FilingPreparation
{
    /// <summary>Every category the preparation flow must make an explicit applicability decision about.</summary>
    public static readonly IReadOnlyList<string> RequiredCategories =
    [
        "court-and-jurisdiction", "case-and-posture", "filing-vehicle", "standing-and-capacity",
        "representation", "prior-orders-and-preclusion", "timing", "service", "format-and-length",
        "signature-and-verification", "privacy-and-redaction", "exhibits-and-authentication",
        "requested-relief", "immunities-and-prerequisites", "causation-and-damages",
        "related-proceedings-and-arbitration"
    ];

    /// <summary>Checks precise quotations against immutable original snapshots.</summary>
    public static IReadOnlyList<FilingIssue> Validate(
        FilingProposal draft,
        IReadOnlyDictionary<string, FilingOriginal> originals,
        DateTimeOffset researchStarted)
    {
        // Nothing returns early, so one draft can produce many issues, and the same subject can
        // appear more than once.
        List<FilingIssue> issues = [];

        // A missing layout gives a single issue and skips the geometry checks. Widening the left
        // margin to long makes the margin sum 64-bit, so two large narrower-typed margins cannot
        // wrap around. For example, a page width of 12240 with 1440 on each side passes (12240 >
        // 2880), but 6120 on each side fails because no printable width is left.
        if (draft.Layout is not { } layout)
            Add("layout", "Select the document layout from the applicable court requirements.");
        else if (string.IsNullOrWhiteSpace(layout.FontFamily)
                 || layout.FontHalfPoints <= 0 || layout.LineSpacing <= 0
                 || layout.CaptionLineSpacing <= 0 || layout.CourtSpaceBeforeTwips < 0
                 || layout.TopMarginTwips < 0 || layout.BottomMarginTwips < 0
                 || layout.LeftMarginTwips < 0 || layout.RightMarginTwips < 0
                 || layout.PageWidthTwips <= (long)layout.LeftMarginTwips + layout.RightMarginTwips
                 || layout.PageHeightTwips <= (long)layout.TopMarginTwips + layout.BottomMarginTwips)
            Add("layout", "The font, spacing or page geometry is invalid.");

        // Each blank or whitespace field gets its own issue, keyed by the field's name.
        foreach ((string subject, string value) in new[]
        {
            ("court", draft.Court), ("caseNumber", draft.CaseNumber), ("caption", draft.Caption),
            ("filingType", draft.FilingType), ("filingParty", draft.FilingParty),
            ("capacity", draft.Capacity), ("relief", draft.Relief)
        })
            if (string.IsNullOrWhiteSpace(value))
                Add(subject, "Required filing information is missing.");

        // RequireCitations also reads ids, so this citation pass must finish before paragraphs,
        // requirements and arguments check their references. A repeated ID is reported only at its
        // second and later occurrences.
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (FilingCitation citation in draft.Citations)
        {
            if (string.IsNullOrWhiteSpace(citation.Id) || !ids.Add(citation.Id))
                Add(citation.Id, "Citation IDs must be unique and nonempty.");

            // Kinds are compared exactly, so "Authority" counts as unknown.
            if (citation.Kind is not ("evidence" or "authority"))
                Add(citation.Id, "Unknown citation kind.");

            // If no snapshot is found for the source, the version, span, locator and freshness
            // checks are all skipped for this citation.
            if (!originals.TryGetValue(citation.Source, out FilingOriginal? original))
                Add(citation.Id, "Original source unavailable.");
            else
            {
                // The citation's kind must agree with the snapshot's IsAuthority flag in both
                // directions.
                if (original.IsAuthority != (citation.Kind == "authority"))
                    Add(citation.Id, "Evidence and legal authority cannot be interchanged.");
                if (citation.Version != original.Version)
                    Add(citation.Id, "Original changed; reopen and recite the current source.");
                // End is exclusive and must lie within the text, and the quote must equal that
                // slice character by character. For example, with the text "The court held", Start
                // 4 and End 9 select "court"; a quote of "Court" or "court " fails.
                if (citation.Start < 0 || citation.End <= citation.Start || citation.End > original.Text.Length
                    || string.IsNullOrWhiteSpace(citation.Quote)
                    || (citation.End <= original.Text.Length && citation.Start >= 0 && citation.End > citation.Start
                        && !original.Text.AsSpan(citation.Start, citation.End - citation.Start)
                            .SequenceEqual(citation.Quote.AsSpan())))
                    Add(citation.Id, "Quotation does not match the exact original span.");
                if (string.IsNullOrWhiteSpace(citation.Pinpoint))
                    Add(citation.Id, "A court-usable page, paragraph, section or dated message locator is required.");
                // Only authorities are checked for age. A snapshot taken exactly when research
                // started still counts as current.
                if (original.IsAuthority && original.RetrievedAt < researchStarted)
                    Add(citation.Id, "Legal source has not been refreshed for this filing review.");
            }
        }

        HashSet<string> paragraphIds = new(StringComparer.Ordinal);
        // An empty list is reported here, and the loop below then simply does nothing.
        if (draft.Paragraphs.Count == 0)
            Add("draft", "The filing has no paragraphs.");
        foreach (FilingParagraph paragraph in draft.Paragraphs)
        {
            if (string.IsNullOrWhiteSpace(paragraph.Id) || !paragraphIds.Add(paragraph.Id))
                Add(paragraph.Id, "Paragraph IDs must be unique and nonempty.");

            if (paragraph.Kind is not ("fact" or "argument" or "request" or "formal"))
                Add(paragraph.Id, "Unknown paragraph kind.");

            if (string.IsNullOrWhiteSpace(paragraph.Text))
                Add(paragraph.Id, "Empty filing paragraph.");

            // Fact and argument paragraphs need at least one citation. Request and formal
            // paragraphs may have none, but any IDs they list must still resolve.
            RequireCitations(paragraph.Id, paragraph.CitationIds,
                required: paragraph.Kind is "fact" or "argument");
        }

        // Every category must receive exactly one explicit conclusion. Without this
        // check an omission would be indistinguishable from a completed applicability
        // review, even though no per-category decision was ever made.
        foreach (string category in RequiredCategories)
        {
            // Whether there are zero or several entries for a category, the continue skips the
            // content checks, so no duplicate entry is ever examined.
            FilingRequirement[] decided = draft.Requirements.Where(r => r.Category == category).ToArray();
            if (decided.Length != 1)
            {
                Add(category, "Exactly one applicability check is required.");
                continue;
            }

            FilingRequirement requirement = decided[0];
            // Only these two exact strings count as resolved.
            if (requirement.Conclusion is not ("satisfied" or "not-applicable"))
                Add(category, "Court requirement remains unresolved.");
            if (string.IsNullOrWhiteSpace(requirement.Explanation))
                Add(category, "The applicability reasoning is missing.");
            RequireCitations(category, requirement.CitationIds, required: true);
        }

        // Categories are matched with ordinary case-sensitive string equality against the fixed
        // list.
        foreach (FilingRequirement requirement in draft.Requirements
                     .Where(r => !RequiredCategories.Contains(r.Category)))
            Add(requirement.Category, "Unknown court requirement category.");

        if (draft.Arguments.Count == 0)
            Add("arguments", "No argument and element analysis was supplied.");
        HashSet<string> argumentIds = new(StringComparer.Ordinal);
        foreach (FilingArgument argument in draft.Arguments)
        {
            if (string.IsNullOrWhiteSpace(argument.Id) || !argumentIds.Add(argument.Id))
                Add(argument.Id, "Argument IDs must be unique and nonempty.");
            // Supporting citations are mandatory. Contrary ones are optional, but must still
            // resolve.
            RequireCitations(argument.Id, argument.SupportingCitationIds, required: true);
            RequireCitations(argument.Id, argument.ContraryCitationIds, required: false);
            if (string.IsNullOrWhiteSpace(argument.Elements) || string.IsNullOrWhiteSpace(argument.ContraryAnalysis)
                || string.IsNullOrWhiteSpace(argument.RequestedRelief))
                Add(argument.Id, "Elements, contrary evidence analysis and available relief are required.");
        }

        HashSet<string> labels = new(StringComparer.Ordinal);
        foreach (FilingExhibit exhibit in draft.Exhibits)
        {
            if (string.IsNullOrWhiteSpace(exhibit.Label) || !labels.Add(exhibit.Label))
                Add(exhibit.Label, "Exhibit labels must be unique and nonempty.");
            // A source that is a legal authority is treated the same as a missing one, so exhibits
            // can only point at evidence snapshots.
            if (!originals.TryGetValue(exhibit.SourceIdentity, out FilingOriginal? original) || original.IsAuthority)
                Add(exhibit.Label, "Exhibit original unavailable.");
            if (string.IsNullOrWhiteSpace(exhibit.Authentication))
                Add(exhibit.Label, "Exhibit authentication has not been addressed.");
        }

        return issues;

        // Both local functions capture issues, and RequireCitations also captures ids.
        void Add(string subject, string reason) => issues.Add(new FilingIssue(subject, reason));
        void RequireCitations(string subject, IEnumerable<string> references, bool required)
        {
            // The references are materialised once, so the emptiness test and the lookups see the
            // same items.
            string[] cited = references.ToArray();
            if (required && cited.Length == 0)
                Add(subject, "Supporting citations are missing.");
            foreach (string reference in cited)
                if (!ids.Contains(reference))
                    Add(subject, $"Unknown citation: {reference}.");
        }
    }

    /// <summary>Stable identities that both independent core-tier reviews must cover exactly once.</summary>
    public static IReadOnlyList<string> ReviewIds(FilingProposal draft) =>
        [.. draft.Paragraphs.Select(p => "paragraph:" + p.Id),
         .. draft.Requirements.Select(r => "requirement:" + r.Category),
         .. draft.Arguments.Select(a => "argument:" + a.Id)];

    /// <summary>
    /// Requires the review to cover exactly the expected items — no gaps, and no
    /// invented identities. Requiring only that reported issues be empty would let
    /// a reviewer "pass" by never examining anything, which would make the second
    /// review worthless.
    /// All three collections are unordered sets; comparing them with a one-sided
    /// subset test would ignore an absent, duplicated or invented identity.
    /// </summary>
    public static IReadOnlyList<FilingIssue> ValidateReview(
        FilingIndependentReview review, IEnumerable<string> expected)
    {
        // Duplicates in expected collapse here. SetEquals ignores repeats in ReviewedIds, so the
        // count comparison is what catches them: with expected {a,b}, reviewing [a,a,b] fails (3 ≠
        // 2), while [b,a] passes.
        HashSet<string> required = expected.ToHashSet(StringComparer.Ordinal);
        // The reviewer's own issues come first, and the coverage issue, if any, is appended after
        // them.
        List<FilingIssue> issues = [.. review.Issues];
        if (review.ReviewedIds.Count != required.Count || !required.SetEquals(review.ReviewedIds))
            issues.Add(new FilingIssue("independent-review", "Independent review did not cover exactly every assigned item."));
        return issues;
    }

    /// <summary>Renders Markdown whose citation links point at the original sources.</summary>
    public static string Render(FilingProposal draft,
        IReadOnlyDictionary<string, FilingOriginal> originals)
    {
        System.Text.StringBuilder markdown = new();
        // A null contact list is treated as empty.
        foreach (string contact in draft.FilerContactLines ?? [])
            markdown.AppendLine(contact);
        markdown.AppendLine()
            .AppendLine(draft.Court).AppendLine()
            .AppendLine(draft.Caption).AppendLine()
            .AppendLine($"Case No. {draft.CaseNumber}").AppendLine()
            .AppendLine($"# {draft.FilingType}").AppendLine();

        // The model can propose an identifier twice. Rendering must not turn that glitch into
        // an unrecoverable ToDictionary exception after the document has been prepared.
        Dictionary<string, FilingCitation> byId = draft.Citations
            .GroupBy(c => c.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // A heading is printed only when it differs from the previous paragraph's heading and is
        // not blank. Because a blank heading also resets section, headings A, A, none, A print "##
        // A" twice.
        string? section = null;
        foreach (FilingParagraph paragraph in draft.Paragraphs)
        {
            if (paragraph.Heading != section && !string.IsNullOrWhiteSpace(paragraph.Heading))
                markdown.AppendLine("## " + paragraph.Heading).AppendLine();
            section = paragraph.Heading;
            markdown.Append(paragraph.Text);
            // Citation IDs or sources that cannot be resolved are dropped without an error. For a
            // repeated ID, the first citation's locator and source are used.
            foreach (string id in paragraph.CitationIds)
            {
                if (byId.TryGetValue(id, out FilingCitation? citation)
                    && originals.TryGetValue(citation.Source, out FilingOriginal? original))
                    markdown.Append($" [{citation.Pinpoint}]({original.Link})");
            }
            // The blank line ends the paragraph, so the next one renders as a separate Markdown
            // block.
            markdown.AppendLine().AppendLine();
        }
        return markdown.ToString();
    }
}
