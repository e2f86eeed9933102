namespace MileVan.Hosting.Goals;

/// <summary>
/// Records a typed evidence record on a goal's result-and-evidence ledger. Stable name for the
/// external tool the Hermes bridge projects as <c>swarm.code.goals.record_result</c>. Carries no
/// credentials: the token rides out-of-band in the <c>X-Lanverel-Admin-Token</c> header.
/// </summary>
/// <param name="Kind">The closed record-kind vocabulary (for example <c>Url</c>, <c>ReleaseTag</c>,
/// <c>StoreFilings</c>, <c>VerificationRun</c>); unknown kinds are rejected.</param>
/// <param name="Title">A short human-readable name for the record.</param>
/// <param name="Url">An absolute destination URL the record names, for URL-valid kinds; the store
/// owns the grammar and the Hermes wrappers add a redundant fail-fast pre-check.</param>
/// <param name="Audience">The closed audience scope (defaults <c>Internal</c>); unknown audiences are rejected.</param>
/// <param name="Summary">An optional longer human-readable summary of the record.</param>
/// <param name="State">The closed state vocabulary (defaults <c>Done</c>); a state the store's current
/// vocabulary has retired is REJECTED when recording — legacy rows predating the retirement stay
/// readable.</param>
/// <param name="ExternalId">The authoritative identifier of the real-world artifact the record
/// describes (for example a release tag or store filing ID); deduplicates idempotently. May be
/// <c>null</c> for kinds with no such id.</param>
/// <param name="OccurredAtUtc">The RFC 3339 moment the described fact occurred; does not affect idempotence.</param>
/// <param name="Evidence">Opaque structured JSON, accepted only for VerificationRun: the verdict,
/// per-criterion results, and the arbitrary protocol-shaped transcript.</param>
public sealed record GoalResultInput(
    string Kind,
    string Title,
    string? Url = null,
    string? Audience = null,
    string? Summary = null,
    string? State = "Done",
    string? ExternalId = null,
    string? OccurredAtUtc = null,
    string? Evidence = null);
