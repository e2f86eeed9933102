namespace MileVan.Hosting.Goals;

/// <summary>
/// Records a current (gauge) or cumulative (counter) operational measurement on a goal's metric
/// ledger: recording the same metric name again REPLACES the current goal's value. A counter's
/// cumulativity lives in the caller's own monotonically increasing values (for example a
/// delivered-report count), never in flow summation. Stable name for the external tool the Hermes
/// bridge projects as <c>swarm.code.goals.record_metric</c>. Carries no credentials: the token rides
/// out-of-band in the <c>X-Lanverel-Admin-Token</c> header.
/// </summary>
/// <param name="Name">The stable non-empty identifier the project's idle-health checks depend on (for
/// example <c>open_delivery_count</c>).</param>
/// <param name="Value">The finite number the measurement reads at.</param>
public sealed record GoalMetricInput(string Name, string Value);
