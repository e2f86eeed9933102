namespace SydeTor.Coding.Routing;

/// <summary>
/// A turn that rewrites an editor selection: the person's message is the instruction, and the model's
/// answer is the text that replaces <paramref name="SelectionText"/>.
/// </summary>
/// <param name="SelectionText">The selected text to rewrite.</param>
public sealed record CodingSelectionEdit(string SelectionText)
{
    /// <summary>The message the lane is sent: the instruction, the selection, and the answer's form.</summary>
    public string Prompt(string instruction) =>
        "Rewrite the selected text as the instruction asks. Answer with the replacement text only, "
        + "without explanation or code fences.\n\nInstruction:\n" + instruction
        + "\n\nSelected text:\n" + SelectionText;
}
