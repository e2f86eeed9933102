namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A tool result that carries images as well as its value.</summary>
public interface IToolResultImages
{
    /// <summary>The images, in the order the tool produced them.</summary>
    IReadOnlyList<ImagePart> Images { get; }
}
