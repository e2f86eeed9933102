namespace SydeTor.Coding.TaskControl;

/// <summary>The outcome of one control command, journaled under its operation id.</summary>
/// <param name="OperationId">The command's operation id.</param>
/// <param name="Operation">The command's operation.</param>
/// <param name="Revision">The journal revision the receipt was recorded at.</param>
/// <param name="RunId">The turn the command started or addressed.</param>
/// <param name="State"><c>Claimed</c>, <c>Uncertain</c>, <c>Accepted</c> or <c>Rejected</c>.</param>
/// <param name="Detail">A sentence for the user.</param>
public sealed record TaskControlReceipt(
    Guid OperationId,
    string Operation,
    long Revision,
    string RunId,
    string State,
    string Detail);
