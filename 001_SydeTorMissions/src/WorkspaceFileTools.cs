using System.Security.Cryptography;
using System.Text;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Missions;

/// <summary>
/// The file primitives <c>fs.read_file</c>, <c>fs.write_file</c> and <c>fs.multi_edit</c>. Relative paths use the
/// running turn's workspace, else the worker workspace. A read records the file's digest for the turn
/// (<see cref="TextFileObservations"/>); a write or edit of an existing file commits only against the digest this
/// turn read, so a file changed since it was read (or never read) is not overwritten. A host that gives
/// <paramref name="resolve"/> resolves every path through it instead (its workspace rule refuses what it does not allow).
/// </summary>
public sealed class WorkspaceFileTools(ISandboxPathResolver sandbox, Func<string, string>? resolve = null)
{
    public sealed record ReadInput(string Path);

    public sealed record ReadOutput(string Path, string Content);

    public sealed record WriteInput(string Path, string Content);

    public sealed record Edit(string OldText, string NewText, bool ReplaceAll = false);

    public sealed record MultiEditInput(string Path, IReadOnlyList<Edit> Edits);

    public sealed record WriteOutput(string Path, int Characters);

    public IEnumerable<ToolDescriptor> Descriptors =>
    [
        ToolDescriptor.Create<ReadInput, ReadOutput>("fs.read_file", "primitive",
            "Read a whole text file of the workspace. Read a file before you write or edit it.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly, ReadAsync, ["read", "file", "cat"], idempotent: true),
        ToolDescriptor.Create<WriteInput, WriteOutput>("fs.write_file", "primitive",
            "Write a text file of the workspace with Content, creating it (and its folders) when it does not exist. An existing file must have been read in this turn and not changed since.",
            ToolCostClass.Free, ToolSideEffect.LocalWrite, (input, ct) => CommitAsync(Resolve(input.Path), input.Content, ct), ["write", "file", "create"]),
        ToolDescriptor.Create<MultiEditInput, WriteOutput>("fs.multi_edit", "primitive",
            "Apply several exact-text replacements (OldText by NewText, once or every occurrence with ReplaceAll) to one workspace file in order, all or none. The file must have been read in this turn and not changed since.",
            ToolCostClass.Free, ToolSideEffect.LocalWrite, MultiEditAsync, ["edit", "file", "replace"]),
    ];

    public async Task<ReadOutput> ReadAsync(ReadInput input, CancellationToken ct)
    {
        var path = Resolve(input.Path);
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        TextFileObservations.Observe(path, Sha256(bytes));
        return new ReadOutput(path, Encoding.UTF8.GetString(bytes));
    }

    public async Task<WriteOutput> MultiEditAsync(MultiEditInput input, CancellationToken ct)
    {
        var path = Resolve(input.Path);
        if (!File.Exists(path))
            throw new ToolCallNotDispatchedException($"{input.Path} does not exist.");
        var text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        foreach (var edit in input.Edits)
        {
            var at = string.IsNullOrEmpty(edit.OldText) ? -1 : text.IndexOf(edit.OldText, StringComparison.Ordinal);
            if (at < 0)
                throw new ToolCallNotDispatchedException($"The text to replace was not found in {input.Path}: {edit.OldText}");
            if (!edit.ReplaceAll && text.IndexOf(edit.OldText, at + 1, StringComparison.Ordinal) >= 0)
                throw new ToolCallNotDispatchedException($"The text to replace occurs more than once in {input.Path}; give more context or set ReplaceAll: {edit.OldText}");
            text = edit.ReplaceAll
                ? text.Replace(edit.OldText, edit.NewText, StringComparison.Ordinal)
                : text[..at] + edit.NewText + text[(at + edit.OldText.Length)..];
        }
        return await CommitAsync(path, text, ct).ConfigureAwait(false);
    }

    /// <summary>Writes <paramref name="content"/> to <paramref name="path"/> when the file is new or is as this turn read it, then records what was written.</summary>
    private static async Task<WriteOutput> CommitAsync(string path, string content, CancellationToken ct)
    {
        if (File.Exists(path) && TextFileObservations.ExpectedSha256(path) != Sha256(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)))
            throw new ToolCallNotDispatchedException(TextFileObservations.ExpectedSha256(path) is null
                ? $"{path} exists and was not read in this turn; read it first."
                : $"{path} changed since it was read; read it again.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = Encoding.UTF8.GetBytes(content);
        await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
        TextFileObservations.Observe(path, Sha256(bytes));
        return new WriteOutput(path, content.Length);
    }

    private string Resolve(string path) => resolve?.Invoke(path) ?? Path.GetFullPath(path, AsyncLocalCurrentTurnContextAccessor.Ambient?.WorkspaceRoot ?? sandbox.Root);

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
