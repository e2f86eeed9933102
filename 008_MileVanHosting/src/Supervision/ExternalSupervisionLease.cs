namespace MileVan.Hosting.Supervision;

/// <summary>An outside controller's hold on supervision: who holds it, at which generation, and until when.</summary>
public sealed record ExternalSupervisionLease(string Owner, long Generation, DateTimeOffset ExpiresAt);
