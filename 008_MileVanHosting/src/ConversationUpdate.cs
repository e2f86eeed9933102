namespace MileVan.Hosting;

/// <summary>What a schedule's run did in a conversation: which schedule, how the turn ended, and when.</summary>
public sealed record ConversationUpdate(string Id, string ScheduleId, string Summary, DateTime AtUtc);
