namespace SydeTor.Coding.Ide;

/// <summary>Turns an editor selection into the text a chat draft receives.</summary>
public static class IdeReferenceFormatter
{
    /// <summary>
    /// <c>@path:start-end</c> (the path relative to <paramref name="repositoryRoot"/>) followed by the selected
    /// text in a fenced block; the path alone when nothing is selected.
    /// </summary>
    public static string Format(IdeSelection selection, string repositoryRoot)
    {
        var path = Path.GetRelativePath(repositoryRoot, selection.File).Replace('\\', '/');
        var lines = selection.StartLine == selection.EndLine ? $"{selection.StartLine}" : $"{selection.StartLine}-{selection.EndLine}";
        var reference = $"@{path}:{lines}";
        if (string.IsNullOrEmpty(selection.Text)) return reference;
        var fence = selection.Text.Contains("```") ? "````" : "```";
        return $"{reference}\n{fence}{selection.Language}\n{selection.Text.TrimEnd('\n', '\r')}\n{fence}";
    }

    /// <summary>The draft with <paramref name="block"/> after it, separated by a blank line when the draft has text.</summary>
    public static string AppendToDraft(string? draft, string block) =>
        string.IsNullOrWhiteSpace(draft) ? block : draft.TrimEnd() + "\n\n" + block;
}
