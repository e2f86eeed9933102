namespace SydeTor.LlmRouting.Configuration;

/// <summary>A provider key and a reference that names which saved version it is, both null when none is saved.</summary>
public sealed record LlmCredential(string? ApiKey, string? Reference);
