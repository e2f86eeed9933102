namespace SydeTor.Coding.Review;

/// <summary>The reviewer a review run asked: its lane, provider and model.</summary>
public sealed record StructuredReviewPick(string Lane, string Provider, string Model);

/// <summary>What one reviewer concluded about a change.</summary>
public enum StructuredReviewOutcome
{
    Invalid,
    NoRelevantFindings,
    FindingsPresent,
    Insufficient,
    Abstained,
    Cancelled,
    NeedsCommandOutput,
}

/// <summary>Which side of the diff a finding's lines are on.</summary>
public enum StructuredReviewLineSide
{
    Before,
    After,
}

/// <summary>One finding: where it is, why it matters, the evidence, the reviewer's confidence (0 to 1) and a test that would show it.</summary>
public sealed record StructuredReviewFinding(
    string Severity,
    string File,
    StructuredReviewLineSide Side,
    int StartLine,
    int EndLine,
    string Explanation,
    string Evidence,
    double Confidence,
    string SuggestedTest);

/// <summary>One reviewer's answer: who was asked, the route and model that answered, its outcome, findings and a status note.</summary>
public sealed record StructuredReviewOpinion(
    StructuredReviewPick Requested,
    string? OperationalRoute,
    string? ReportedModel,
    StructuredReviewOutcome Outcome,
    IReadOnlyList<StructuredReviewFinding> Findings,
    string? Status);

/// <summary>A finished review of one side of one revision: the diff coverage sent and each opinion, the primary first.</summary>
public sealed record StructuredReviewRun(
    GitReviewRevision Revision,
    GitReviewSide Side,
    int HunkCount,
    int LineCount,
    IReadOnlyList<StructuredReviewOpinion> Opinions);
