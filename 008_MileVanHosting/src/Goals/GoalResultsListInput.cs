namespace MileVan.Hosting.Goals;

/// <summary>
/// Lists a goal's result-and-evidence ledger records with a bounded page, oldest first.
/// Stable name for the external tool the Hermes bridge projects as
/// <c>swarm.code.goals.list_results</c>. Carries no credentials: the token rides out-of-band in the
/// <c>X-Lanverel-Admin-Token</c> header.
/// </summary>
/// <param name="Offset">Skips this many records from the oldest first-seen record; defaults to the start.</param>
/// <param name="Take">The exact page size; values outside <c>1..100</c> are rejected (clamping contradicts the exact-read contract).</param>
public sealed record GoalResultsListInput(int Offset = 0, int Take = 50);
