namespace SydeTor.Abstractions.Budgets;

/// <summary>
/// A charge in the ledger, with the process that holds it (its id and start time tell it apart
/// from a later process with the same id) and, once known, the amount committed.
/// </summary>
public sealed record TaskChargeEntry(
    TaskModelCharge Charge,
    int ProcessId,
    long ProcessStartUtcTicks,
    TaskChargeState State,
    decimal? CommittedUsd);
