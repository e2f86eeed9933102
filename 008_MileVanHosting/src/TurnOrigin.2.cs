/*
 * Records where a turn came from and whether it runs without a user watching. The factories fill
 * in an authority name and ordinal-keyed trigger metadata for scheduled and self-improvement
 * turns.
 */
using SydeTor.Agent.Coding;

namespace MileVan.Hosting;

/// <summary>
/// Immutable provenance attached to a turn.
/// </summary>
public sealed record TurnOrigin(
    string Authority,
    bool Unattended,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public const string ScheduleAuthority = "milevan-schedule";
    public const string SelfImprovementAuthority = "milevan-self-improvement";
    public const string SelfImprovementTrigger = "self-improvement";

    /// <summary>
    /// Unattended is the inverse of allowNativeLanes, so allowing native lanes marks the turn as
    /// attended.
    /// </summary>
    public static TurnOrigin Scheduled(string scheduleId, bool allowNativeLanes) => new(
        ScheduleAuthority,
        !allowNativeLanes,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["milevan.trigger"] = "schedule",
            ["milevan.schedule"] = scheduleId
        });

    public static TurnOrigin SelfImprovement(string itemId, bool allowNativeLanes) => new(
        SelfImprovementAuthority,
        !allowNativeLanes,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["milevan.trigger"] = SelfImprovementTrigger,
            ["milevan.self-improvement"] = itemId
        });

    /// <summary>
    /// The &amp;&amp; binds first, so either the authority or a trigger entry equal to
    /// self-improvement is enough. A scheduled origin, with trigger schedule, gives false. Null
    /// metadata also gives false.
    /// </summary>
    public bool IsSelfImprovement =>
        Authority == SelfImprovementAuthority ||
        Metadata?.TryGetValue("milevan.trigger", out var trigger) == true &&
        trigger == SelfImprovementTrigger;
}
