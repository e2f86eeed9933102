using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.Processes;
using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>The rules that move a coding goal between two profiles.</summary>
public static class CodingGoalTransferPolicy
{
    /// <summary>
    /// The identity of a profile folder: the SHA-256 (lowercase hex) of its physical path, so two
    /// spellings of one folder give one digest and no path is stored in a goal.
    /// </summary>
    public static string ProfileDigest(string profileRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileRoot);
        var path = PhysicalPathIdentity.Resolve(profileRoot);
        if (OperatingSystem.IsWindows()) path = path.ToUpperInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
    }

    /// <summary>The payload field that holds a goal's transfer ownership.</summary>
    public const string OwnershipField = "TransferOwnership";

    /// <summary>The goal's transfer ownership, or <c>null</c> when it never moved.</summary>
    public static CodingGoalTransferOwnership? Ownership(ContinualObjectiveSnapshot goal)
    {
        ArgumentNullException.ThrowIfNull(goal);
        if (string.IsNullOrWhiteSpace(goal.ExecutorPayloadJson)) return null;
        return (JsonNode.Parse(goal.ExecutorPayloadJson) as JsonObject)?[OwnershipField] is { } node
            ? node.Deserialize<CodingGoalTransferOwnership>()
            : null;
    }

    /// <summary>The payload with <paramref name="ownership"/> saved in it.</summary>
    public static string WithOwnership(string? payloadJson, CodingGoalTransferOwnership ownership)
    {
        ArgumentNullException.ThrowIfNull(ownership);
        var payload = string.IsNullOrWhiteSpace(payloadJson)
            ? new JsonObject()
            : JsonNode.Parse(payloadJson) as JsonObject ?? throw new InvalidDataException("The saved goal references could not be read.");
        payload[OwnershipField] = JsonSerializer.SerializeToNode(ownership);
        return payload.ToJsonString();
    }

    /// <summary>The SHA-256 (lowercase hex) of the whole goal row as exported.</summary>
    public static string Digest(ContinualObjectiveSnapshot goal)
    {
        ArgumentNullException.ThrowIfNull(goal);
        return Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(goal)));
    }

    /// <summary>Throws unless <paramref name="transferId"/> is 1 to 64 letters, digits, '-' or '_'.</summary>
    public static void ValidateId(string transferId)
    {
        if (string.IsNullOrEmpty(transferId) || transferId.Length > 64 ||
            !transferId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("A transfer id is 1 to 64 letters, digits, '-' or '_'.", nameof(transferId));
    }

    /// <summary>Throws unless the snapshot names a valid transfer, two profiles and a goal whose digest it carries.</summary>
    public static void ValidateSnapshot(CodingGoalTransferSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ValidateId(snapshot.TransferId);
        if (!Path.IsPathFullyQualified(snapshot.SourceProfile) || !Path.IsPathFullyQualified(snapshot.DestinationProfile))
            throw new InvalidOperationException("A transfer names two fully qualified profile folders.");
        if (ProfileDigest(snapshot.SourceProfile) == ProfileDigest(snapshot.DestinationProfile))
            throw new InvalidOperationException("Source and destination must be separate profiles.");
        if (!string.Equals(Digest(snapshot.Goal), snapshot.Digest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The transferred goal does not match its digest.");
    }

    /// <summary>
    /// The goal as the destination stages it: paused with no lease, owned by the transfer in the Staged
    /// state, its armed email waits re-owned by <paramref name="ownerIdentity"/>. No worker may claim it
    /// until the transfer commits.
    /// </summary>
    public static ContinualObjectiveSnapshot PrepareDestination(CodingGoalTransferSnapshot snapshot, string ownerIdentity,
        CodingGoalTransferAdmission admission, DateTimeOffset now)
    {
        ValidateSnapshot(snapshot);
        ArgumentNullException.ThrowIfNull(admission);
        var goal = snapshot.Goal;
        var ownership = new CodingGoalTransferOwnership(snapshot.TransferId, ProfileDigest(snapshot.SourceProfile),
            ProfileDigest(snapshot.DestinationProfile), snapshot.Digest, CodingGoalStatuses.TransferStaged)
        {
            AcknowledgedSnapshotDigest = snapshot.AcknowledgedSnapshotDigest,
        };
        var payload = JsonNode.Parse(WithOwnership(goal.ExecutorPayloadJson, ownership))!.AsObject();
        var waits = CodingGoalPayload.Read(goal).EmailWaits.Select(wait => wait.Acknowledged || wait.State != "Armed"
            ? wait
            : wait with { OwnerProfileIdentity = ownerIdentity }).ToArray();
        payload["EmailWaits"] = JsonSerializer.SerializeToNode(waits);
        return goal with
        {
            ExecutorPayloadJson = payload.ToJsonString(),
            Status = ContinualObjectiveStatus.Paused,
            NextAttemptAtUtc = null,
            LeaseOwner = null,
            LeaseToken = null,
            LeaseExpiresAtUtc = null,
            CurrentToolName = null,
            AcknowledgedSnapshotDigest = snapshot.AcknowledgedSnapshotDigest,
            UpdatedAtUtc = now,
        };
    }

    /// <summary>
    /// The path that <paramref name="path"/>, inside the source profile, has in the destination profile.
    /// </summary>
    /// <exception cref="InvalidDataException"><paramref name="path"/> lies outside the source profile.</exception>
    public static string Rebase(string path, string sourceProfile, string destinationProfile)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(sourceProfile), Path.GetFullPath(path));
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("A transferred file lies outside its source profile.");
        return Path.Combine(Path.GetFullPath(destinationProfile), relative);
    }
}
