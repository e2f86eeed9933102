/*
 * Builds chat-turn origins for scheduled and self-improvement runs, tagging each with an authority
 * string and ordinal-keyed metadata that names the trigger and its source id.
 */
namespace MileVan.Hosting;

/// <summary>Where a chat turn came from; lane controls flow from the client, never from the prompt.</summary>
public sealed record TurnOrigin(
    string Authority,
    bool Unattended,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public const string ScheduleAuthority = "milevan-schedule";
    public const string SelfImprovementAuthority = "milevan-self-improvement";
    public const string SelfImprovementTrigger = "self-improvement";

    /// <summary>
    /// Unattended is the inverse of allowNativeLanes: passing false yields an unattended turn.
    /// </summary>
    public static TurnOrigin Scheduled(string scheduleId, bool allowNativeLanes) =>
        new(
            ScheduleAuthority,
            Unattended: !allowNativeLanes,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["milevan.trigger"] = "schedule",
                ["milevan.schedule"] = scheduleId,
            });

    public static TurnOrigin SelfImprovement(string itemId, bool allowNativeLanes) =>
        new(
            SelfImprovementAuthority,
            Unattended: !allowNativeLanes,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["milevan.trigger"] = SelfImprovementTrigger,
                ["milevan.self-improvement"] = itemId,
            });

    /// <summary>
    /// Either the self-improvement authority or a "milevan.trigger" value of "self-improvement" is
    /// enough, so a turn with another authority still counts if its metadata carries that trigger.
    /// </summary>
    public bool IsSelfImprovement =>
        Authority is SelfImprovementAuthority ||
        Metadata is not null && Metadata.TryGetValue("milevan.trigger", out var value) && value is SelfImprovementTrigger;
}
