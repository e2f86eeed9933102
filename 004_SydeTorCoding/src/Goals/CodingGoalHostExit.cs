using SydeTor.Abstractions.Processes;

namespace SydeTor.Coding.Goals;

/// <summary>A host process's recorded exit, from the profile it owned, so its goals can be resumed after it.</summary>
/// <param name="Id">Unique id of this exit.</param>
/// <param name="ProfileIdentity">The <see cref="CodingGoalTransferPolicy.ProfileDigest"/> of the profile the host owned.</param>
/// <param name="Process">The exact identity of the exiting host process.</param>
/// <param name="RequestedAtUtc">When the shutdown began.</param>
public sealed record CodingGoalHostExit(string Id, string ProfileIdentity, ExactProcessIdentity Process, DateTimeOffset RequestedAtUtc);
