namespace SydeTor.Coding.Actions;

/// <summary>
/// Reads a composer line such as <c>/deploy target=staging</c> as a run of the action whose id is the slash name:
/// <c>name=value</c> words fill that parameter, other words fill the parameters left in declared order (the last one
/// takes the rest of the line).
/// </summary>
public static class CodingActionSlashParser
{
    /// <summary>True when <paramref name="text"/> names an action offered as a slash command.</summary>
    public static bool TryMatch(
        string text,
        IEnumerable<CodingActionResolved> actions,
        out CodingActionResolved? action,
        out Dictionary<string, string> arguments)
    {
        action = null;
        var given = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        arguments = given;
        var line = text.Trim();
        if (line.Length < 2 || line[0] != '/') return false;
        var space = line.IndexOfAny([' ', '\t', '\n']);
        var name = space < 0 ? line[1..] : line[1..space];
        action = actions.FirstOrDefault(a => a.SupportsSlash && string.Equals(a.Id, name, StringComparison.OrdinalIgnoreCase));
        if (action is null) return false;

        var words = space < 0 ? [] : line[(space + 1)..].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var positional = new List<string>();
        var declared = action.Definition.Parameters ?? [];
        foreach (var word in words)
        {
            var equals = word.IndexOf('=');
            if (equals > 0 && declared.Any(p => string.Equals(p.Name, word[..equals], StringComparison.OrdinalIgnoreCase)))
                given[word[..equals]] = word[(equals + 1)..];
            else
                positional.Add(word);
        }

        var open = declared.Where(p => !given.ContainsKey(p.Name)).ToList();
        for (var i = 0; i < open.Count && i < positional.Count; i++)
        {
            given[open[i].Name] = i == open.Count - 1
                ? string.Join(' ', positional.Skip(i))
                : positional[i];
        }
        return true;
    }
}
