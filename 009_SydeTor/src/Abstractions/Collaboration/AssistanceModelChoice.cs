namespace SydeTor.Abstractions.Collaboration;

/// <summary>A model that can give an opinion on, or review, a turn.</summary>
/// <param name="Key">Unique key of the choice, e.g. "lane|model".</param>
/// <param name="Provider">The provider that serves the model.</param>
/// <param name="Model">The model id.</param>
/// <param name="RouteName">The lane that reaches it, when it is reached through one.</param>
public sealed record AssistanceModelChoice(string Key, string Provider, string Model, string? RouteName = null);
