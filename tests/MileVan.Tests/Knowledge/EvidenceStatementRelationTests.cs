/*
 * Checks that a statement relation is grounded to the passage sentences it cites, and that a
 * relation citing a sentence the passage lacks is refused.
 */
using SydeTor.Knowledge;

namespace MileVan.Tests.Knowledge;

public class EvidenceStatementRelationTests
{
    /// <summary>
    /// The text splits into four sentences, S0 to S3, starting at offsets 0, 26, 50 and 81, and
    /// each sentence after the first keeps its leading space.
    /// </summary>
    private static readonly EvidenceTraversal.Passage Passage = new(
        "letter.txt", "v1", 100, 194, 400,
        "Tenant moved out on May 1. The keys were returned. The landlord kept the deposit. No statement was sent.");

    private static EvidenceStatementRelation Relation(string first, string last) =>
        new(0, "supports", "The landlord kept the deposit without a statement.", "The amount is not given.", first, last);

    [Fact]
    public void A_relation_is_grounded_to_the_text_of_the_spans_it_cites()
    {
        var relation = Relation("C0-S2", "C0-S3");
        EvidenceStatementRelationContract.Validate(new([relation]), 1);

        var grounded = EvidenceStatementRelationContract.Ground(relation, Passage);

        // S2 through S3 covers offsets 50 to 104, so the quote starts with the space before S2 and
        // the span is 150 to 204 once the passage start of 100 is added.
        Assert.Equal(" The landlord kept the deposit. No statement was sent.", grounded.Finding.Quote);
        Assert.Equal((Passage.Start + 50, Passage.Start + 104), (grounded.Start, grounded.End));
    }

    [Fact]
    public void A_relation_citing_an_unknown_span_is_refused()
    {
        // A four-sentence passage has no S9, so grounding throws.
        Assert.Throws<FormatException>(() => EvidenceStatementRelationContract.Ground(Relation("C0-S2", "C0-S9"), Passage));
    }
}
