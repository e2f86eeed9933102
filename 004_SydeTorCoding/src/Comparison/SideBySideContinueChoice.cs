namespace SydeTor.Coding.Comparison;

/// <summary>Which answer of a comparison the conversation continues from.</summary>
public enum SideBySideContinueChoice
{
    Left,
    Right,

    /// <summary>The best of both answers.</summary>
    Combine,
}
