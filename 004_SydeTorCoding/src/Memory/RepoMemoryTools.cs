/*
 * Turns a model's repository-memory request into a stored proposal. The tool checks the current
 * options, trims and bounds the entry, requires an existing repository folder, builds a review
 * diff and hands the proposal to the store. It writes nothing to the repository.
 */
using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Memory;

/// <summary>
/// The model's repository memory tool: repo_memory.propose records an entry for the repository's
/// instruction file as a proposal that a person applies or discards; nothing is written to the
/// repository by the tool itself.
/// </summary>
public static class RepoMemoryTools
{
    public sealed record ProposeInput(string Entry, string? Kind = null, string? Rationale = null);

    public sealed record ProposeOutput(bool Ok, string Message, Guid? ProposalId = null);

    /// <summary>
    /// Both delegates are invoked inside each call, so a changed setting or open repository takes
    /// effect on the next call.
    /// </summary>
    public static IEnumerable<ToolDescriptor> Create(Func<string> repositoryRoot, Func<RepoMemoryOptions> options, IRepoMemoryProposalStore store)
    {
        yield return ToolDescriptor.Create<ProposeInput, ProposeOutput>(
            "repo_memory.propose", "repo-memory",
            "Propose a short, lasting note for this repository's instruction file (a convention, command or pitfall future sessions need). A person reviews it before it is added.",
            ToolCostClass.Cheap, ToolSideEffect.AgentStateChange,
            async (input, ct) =>
            {
                var settings = options();
                if (!settings.Enabled)
                    return new(false, "Repository memory is off (Coding:RepoMemory:Enabled).");
                // A null entry counts as empty, and the bounds apply after trimming; with the
                // default limit of 2000, a 2001-character trimmed entry is refused.
                var entry = (input.Entry ?? "").Trim();
                if (entry.Length == 0 || entry.Length > settings.MaxEntryCharacters)
                    return new(false, $"Give an entry of 1 to {settings.MaxEntryCharacters} characters.");
                var root = repositoryRoot();
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                    return new(false, "No repository is open.");
                // The diff is for display only. For the entry "a\nb" and AGENTS.md it gives "---
                // a/AGENTS.md\n+++ b/AGENTS.md\n+a\n+b\n", with no hunk header.
                var diff = $"--- a/{settings.FileName}\n+++ b/{settings.FileName}\n" + string.Join('\n', entry.Split('\n').Select(line => "+" + line)) + "\n";
                var proposal = await store.AddAsync(new RepoMemoryProposal
                {
                    RepositoryRoot = root,
                    RelativePath = settings.FileName,
                    Entry = entry,
                    Kind = string.IsNullOrWhiteSpace(input.Kind) ? "note" : input.Kind.Trim(),
                    Rationale = input.Rationale,
                    Diff = diff,
                }, ct).ConfigureAwait(false);
                // The returned id comes from the stored proposal, so the caller can apply or
                // discard that exact record.
                return new(true, $"Proposed for {settings.FileName}; it lands only when the person applies it.", proposal.Id);
            },
            dataAccess: ToolDataAccessClass.Private);
    }
}
