namespace SydeTor.Coding.TaskControl;

/// <summary>The route a route command chooses: a lane, or a provider and model.</summary>
public sealed record TaskControlValue(string? Lane, string? Provider, string? Model);
