namespace SydeTor.Agent.Runtime;

/// <summary>An immutable preview of the context sources a draft message would send.</summary>
/// <param name="Id">The preview's id.</param>
/// <param name="TaskId">The task the draft belongs to.</param>
/// <param name="Version">The draft version it was read at; a newer read replaces it.</param>
/// <param name="Sources">The sources found in the draft.</param>
public sealed record ContextDraftView(Guid Id, string TaskId, long Version, IReadOnlyList<ContextSourceView> Sources);
