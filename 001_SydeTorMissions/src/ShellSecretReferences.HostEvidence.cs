namespace SydeTor.Missions;

public sealed partial class ShellSecretReferences
{
    /// <summary>
    /// Like <see cref="Scrub"/>, for host process evidence: each line of a multiline secret is
    /// replaced on its own too, because evidence may carry a secret split across lines.
    /// </summary>
    public string ScrubHostEvidence(string text)
    {
        text = Scrub(text);
        foreach (var (name, value) in _cache.Where(p => p.Value?.IndexOfAny(['\r', '\n']) >= 0))
        {
            foreach (var line in value!.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                         .Where(line => line.Length >= 4)
                         .OrderByDescending(line => line.Length))
                text = text.Replace(line, "{{secret:" + name + "}}", StringComparison.Ordinal);
        }
        return text;
    }
}
