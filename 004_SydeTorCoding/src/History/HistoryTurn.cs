namespace SydeTor.Coding.History;

/// <summary>One exchange of a saved session as history search sees it.</summary>
public sealed record HistoryTurn(Guid Id, string UserText, string? AssistantText, DateTime CreatedUtc, DateTime? CompletedUtc, bool IsContinuation);
