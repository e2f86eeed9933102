using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Extensions;

/// <summary>A skill: a folder whose <c>SKILL.md</c> gives instructions the model can read when a task needs them.</summary>
public sealed record CodingSkill(string Name, string Description, string Path, ExtensionSource Source);

/// <summary>
/// Finds skills in the repository's <c>.milevan/skills</c> and <c>.claude/skills</c> and in
/// <c>skills/</c> of the data folder, each <c>&lt;name&gt;/SKILL.md</c>. The repository wins over the data folder.
/// </summary>
public static class CodingSkillCatalog
{
    public const string SkillFile = "SKILL.md";

    public static IReadOnlyList<CodingSkill> Discover(string? repositoryRoot, string? dataRoot)
    {
        var found = new Dictionary<string, CodingSkill>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(repositoryRoot))
        {
            foreach (var folder in ExtensionFiles.RepositoryFolders)
                Scan(Path.Combine(repositoryRoot, folder, "skills"), ExtensionSource.Repository, found);
        }
        if (!string.IsNullOrWhiteSpace(dataRoot))
            Scan(Path.Combine(dataRoot, "skills"), ExtensionSource.User, found);
        return found.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void Scan(string directory, ExtensionSource source, Dictionary<string, CodingSkill> found)
    {
        if (!Directory.Exists(directory))
            return;
        IEnumerable<string> folders;
        try { folders = Directory.EnumerateDirectories(directory).Order(StringComparer.Ordinal).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        foreach (var folder in folders)
        {
            var file = Path.Combine(folder, SkillFile);
            var name = Path.GetFileName(folder);
            if (!File.Exists(file) || found.ContainsKey(name))
                continue;
            try
            {
                var (header, body) = ExtensionFiles.ReadMarkdown(File.ReadAllText(file));
                var description = header.TryGetValue("description", out var d) && d.Length > 0 ? d : ExtensionFiles.FirstLine(body);
                found[name] = new CodingSkill(header.GetValueOrDefault("name") is { Length: > 0 } n ? n : name, description, file, source);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable skill is not offered.
            }
        }
    }
}

/// <summary>The read-only skills tool: lists the skills of the current repository and data folder, or reads one.</summary>
public static class CodingSkillTools
{
    public sealed record ReadInput(string? Name = null);

    public sealed record SkillSummary(string Name, string Description, string Source);

    public sealed record ReadOutput(IReadOnlyList<SkillSummary> Skills, string? Name = null, string? Instructions = null, string? Error = null);

    /// <summary>
    /// skills.read: without a name, the available skills; with one, its SKILL.md text. The roots are
    /// read on every call, so the tool follows the session's current checkout.
    /// </summary>
    public static ToolDescriptor CreateRead(Func<string?> repositoryRoot, Func<string?> userExtensionsDirectory, string protocolBoundary)
        => ToolDescriptor.Create<ReadInput, ReadOutput>(
            "skills.read", protocolBoundary,
            "List the skills available here (no name), or read one skill's instructions by name before doing the task it covers.",
            ToolCostClass.CheapRead, ToolSideEffect.ReadOnly,
            async (input, ct) =>
            {
                var skills = CodingSkillCatalog.Discover(repositoryRoot(), userExtensionsDirectory());
                var summaries = skills.Select(s => new SkillSummary(s.Name, s.Description, ExtensionFiles.Label(s.Source))).ToList();
                if (string.IsNullOrWhiteSpace(input.Name))
                    return new ReadOutput(summaries);
                var skill = skills.FirstOrDefault(s => string.Equals(s.Name, input.Name, StringComparison.OrdinalIgnoreCase));
                if (skill is null)
                    return new ReadOutput(summaries, input.Name, Error: $"No skill named {input.Name}.");
                var (_, body) = ExtensionFiles.ReadMarkdown(await File.ReadAllTextAsync(skill.Path, ct).ConfigureAwait(false));
                return new ReadOutput(summaries, skill.Name, body);
            },
            idempotent: true);
}
