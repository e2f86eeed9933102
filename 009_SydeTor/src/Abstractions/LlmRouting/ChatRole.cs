namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Who authored a chat message.</summary>
public enum ChatRole
{
    /// <summary>Instructions that frame the conversation.</summary>
    System,
    /// <summary>The person, or an engine continuation sent in the person's turn.</summary>
    User,
    /// <summary>The model.</summary>
    Assistant,
    /// <summary>The result of a tool call.</summary>
    Tool,
}
