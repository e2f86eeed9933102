namespace SydeTor.Chat.Navigation;

/// <summary>A product page that the chat can link to when a reply names it.</summary>
/// <param name="Label">The feature's name as a reply would write it.</param>
/// <param name="Route">Where the page opens.</param>
public sealed record ChatKnownFeatureLink(string Label, string Route);
