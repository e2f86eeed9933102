using SydeTor.Coding.Commands;

namespace SydeTor.Coding.Projects;

/// <summary>A saved project command that checkout preparation may run.</summary>
public sealed record CheckoutPreparationChoice(
    string CandidateId,
    string SourcePath,
    ProjectCommandPurpose Purpose,
    ProjectCommandExpectedEvidence ExpectedEvidence);
