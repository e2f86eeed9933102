/*
 * Assembles the assistant's system prompt as one string. It joins a fixed working brief with the
 * profile name, the repository root when one is set, each named instruction file found under that
 * root, and the host's extra instructions last.
 */
using System.Text;

namespace SydeTor.Coding.Prompting;

/// <summary>
/// The coding assistant's system prompt: how to work in the repository, the repository's own
/// instruction files (AGENTS.md, CLAUDE.md...), and the host's additional instructions.
/// </summary>
public static class CodingSystemPrompt
{
    /// <summary>Builds the prompt for <paramref name="options"/>' repository.</summary>
    public static string Build(CodingOptions options)
    {
        var text = new StringBuilder();
        text.Append("You are ").Append(options.ProfileName)
            .AppendLine(", a coding assistant working in a git repository through tools.")
            .AppendLine("Read the code before you change it, make the smallest change that does the job, keep the repository's style, and run its build or tests when you can.")
            .AppendLine("Say plainly what you changed and what you could not verify. If you cannot or will not do something, decline with the reason.");
        if (!string.IsNullOrWhiteSpace(options.RepositoryRoot))
            text.Append("Repository: ").AppendLine(options.RepositoryRoot);

        foreach (var name in options.InstructionFileNames)
        {
            // Without a root the names cannot be resolved, so the loop stops on its first pass and
            // no instruction file is read.
            if (string.IsNullOrWhiteSpace(options.RepositoryRoot))
                break;
            var path = Path.Combine(options.RepositoryRoot, name);
            if (!File.Exists(path))
                continue;
            var content = File.ReadAllText(path);
            // Only the first MaxInstructionCharacters characters are kept, followed by a marker.
            // For example, with a limit of 4000 a 5000-character file keeps characters 0 to 3999
            // and the marker.
            if (content.Length > options.MaxInstructionCharacters)
                content = content[..options.MaxInstructionCharacters] + "\n[truncated]";
            text.AppendLine().Append("Repository instructions (").Append(name).AppendLine("):").AppendLine(content.Trim());
        }

        if (!string.IsNullOrWhiteSpace(options.AdditionalInstructions))
            text.AppendLine().AppendLine(options.AdditionalInstructions.Trim());
        // Each section starts with a blank line, so trimming the end only removes the trailing
        // newline left by the last section.
        return text.ToString().TrimEnd();
    }
}
