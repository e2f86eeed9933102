using MileVan.Hosting.Goals;
using SydeTor.Coding.Supervision;

namespace MileVan.Hosting.Supervision;

/// <summary>
/// One pass of goal supervision: in managed mode it continues each adopted goal that the policy still lets
/// continue; in observation mode it adopts the goals the observer reports, continuing none.
/// </summary>
public sealed class GoalSupervisor(
    SupervisionStore store,
    FileCodingGoalStore goals,
    Func<SupervisedGoal, long, CancellationToken, Task<bool>> continueGoal,
    Func<CancellationToken, Task> startup,
    Func<CancellationToken, Task<IReadOnlyList<SupervisedGoal>>>? observe = null)
{
    /// <summary>Runs one pass after the startup work has finished; returns how many goals it continued.</summary>
    public async Task<int> TickAsync(CancellationToken ct = default)
    {
        await startup(ct).ConfigureAwait(false);
        var state = await store.ReadAsync(ct).ConfigureAwait(false);
        if (state.Mode == SupervisionMode.Observability)
        {
            if (observe is null) return 0;
            var observed = await observe(ct).ConfigureAwait(false);
            await store.UpdateAsync(s => s.Mode == SupervisionMode.Observability && s.Generation == state.Generation
                && !s.Goals.Select(g => g.Id).SequenceEqual(observed.Select(g => g.Id))
                    ? s with { Goals = observed }
                    : null, ct).ConfigureAwait(false);
            return 0;
        }
        if (state.Mode != SupervisionMode.Managed) return 0;
        var continued = 0;
        foreach (var goal in state.Goals)
        {
            var snapshot = await goals.GetAsync(goal.Id, ct).ConfigureAwait(false);
            if (snapshot is not null && SupervisionPolicy.CanContinue(goal, snapshot, DateTimeOffset.UtcNow)
                && await continueGoal(goal, state.Generation, ct).ConfigureAwait(false))
                continued++;
        }
        return continued;
    }
}
