using SydeTor.Coding.Agents;

namespace SydeTor.Coding.Ide;

/// <summary>
/// What a new task can start from, with the identity it was offered under: the project folder, the
/// destination checkout, its branches and the existing checkouts that may be borrowed. A selection carries
/// <paramref name="SourceId"/> back so creation can refuse a preview that no longer holds.
/// </summary>
public sealed record TaskCreationPreview(
    string ProjectPath,
    string SourceId,
    TaskCheckout Destination,
    IReadOnlyList<TaskBranch> Branches,
    IReadOnlyList<TaskCreationCheckout> Checkouts);
