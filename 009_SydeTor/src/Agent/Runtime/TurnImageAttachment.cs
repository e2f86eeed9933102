namespace SydeTor.Agent.Runtime;

/// <summary>An image sent with a prompt: its name, media type and stored file.</summary>
public sealed record TurnImageAttachment(string Name, string MediaType, string Path);
