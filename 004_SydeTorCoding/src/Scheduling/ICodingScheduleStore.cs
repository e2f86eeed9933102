using System.Text.Json;

namespace SydeTor.Coding.Scheduling;

public interface ICodingScheduleStore
{
    Task<IReadOnlyList<CodingSchedule>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes an id and returns the schedule.
    /// </summary>
    Task<CodingSchedule> GetAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Duplicate define is unreachable absent an external race (the operator generates the
    /// id and never defines again); it is still a conflict, not a silent overwrite.
    /// </summary>
    Task<CodingSchedule> CreateAsync(CodingSchedule schedule, CancellationToken ct = default);

    /// <summary>
    /// Revision-guarded DEFINITION edit. <paramref name="change"/> decides ONLY what the
    /// operator authored -- owner, instruction, mission, recurrence, timezone. Producing a
    /// new definition RESETS run state (row invariant 4: edited schedule starts fresh).
    /// </summary>
    Task<CodingSchedule> UpdateDefinitionAsync(
        string id, long expectedRevision, Func<CodingSchedule, CodingSchedule> change, CancellationToken ct = default);

    /// <summary>
    /// Run-state machine edit. <paramref name="change"/> decides outcome/criterion/due from
    /// the transition's named inputs; the definition is not part of its input and cannot
    /// differ across the write (no lost update). Neither mutator moves LastEditedUtc -- the
    /// edit timestamp means "when the operator changed the definition".
    /// </summary>
    Task<CodingSchedule> UpdateRunAsync(
        string id, Func<CodingSchedule, ScheduleRunState> change, CancellationToken ct = default);

    /// <returns>False when the id was unknown.</returns>
    Task<bool> DeleteAsync(string id, long? expectedRevision = null, CancellationToken ct = default);
}
