namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Who chose a provider or model override.</summary>
public enum LlmOverrideProvenance
{
    /// <summary>The host chose it.</summary>
    Automatic,
    /// <summary>It follows the chat's current model.</summary>
    Chat,
    /// <summary>The person chose it.</summary>
    User,
}
