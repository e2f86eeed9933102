namespace SydeTor.Chat.Components;

/// <summary>A command the composer offers in its slash popup: its name (with or without a leading
/// slash) and a one-line description.</summary>
public sealed record SlashCommand(string Name, string Description);
