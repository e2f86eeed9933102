namespace SydeTor.Agent.Runtime;

/// <summary>A file sent with a prompt: its name, media type and stored file.</summary>
public sealed record TurnFileAttachment(string Name, string MediaType, string Path);
