/*
 * Two notebook tools work on Jupyter nbformat JSON through the shared Notebooks helper. That
 * helper loads the file as a JsonObject, finds its cells array and converts between nbformat text
 * and plain strings. NotebookReadTool flattens each cell into its index, type, source and text
 * outputs. NotebookEditTool changes the cells array in place and rewrites the whole file as
 * indented JSON, so any edit also reformats the file. Only NotebookEditTool gets the sandbox
 * options, so only its path is also refused when it is protected.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Tools;

/// <summary>notebook.read: the cells of a Jupyter notebook with their source and text outputs.</summary>
public sealed class NotebookReadTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null)
{
    public sealed record Input(string Path);

    public sealed record Cell(int Index, string Type, string Source, string? Output);

    public sealed record Output(IReadOnlyList<Cell> Cells);

    private readonly CodingToolWorkspace _workspace = new(options, turns);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "notebook.read", "coding", "Read a Jupyter notebook (.ipynb): each cell's type, source and text output.",
        ToolCostClass.Free, ToolSideEffect.ReadOnly, ReadAsync);

    public async Task<Output> ReadAsync(Input input, CancellationToken ct)
    {
        var notebook = await Notebooks.LoadAsync(_workspace.Resolve(input.Path), ct).ConfigureAwait(false);
        // A missing cell_type reads as code. Outputs come from "text" for stream output, else from
        // data "text/plain", and are joined by newlines. The joined text is cut to 4,000
        // characters plus an ellipsis, and is null when the cell has no outputs.
        return new Output(Notebooks.Cells(notebook)
            .Select((cell, index) => new Cell(index, (string?)cell["cell_type"] ?? "code", Notebooks.Text(cell["source"]),
                cell["outputs"] is JsonArray outputs && outputs.Count > 0
                    ? Truncate(string.Join("\n", outputs.Select(o => Notebooks.Text(o?["text"] ?? o?["data"]?["text/plain"])))) : null))
            .ToList());
    }

    private static string Truncate(string text) => text.Length <= 4_000 ? text : text[..4_000] + "…";
}

/// <summary>notebook.edit: replaces, inserts or deletes one cell of a Jupyter notebook.</summary>
public sealed class NotebookEditTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null, IOptions<SandboxOptions>? sandbox = null)
{
    /// <summary><paramref name="Mode"/> is replace, insert (before <paramref name="CellIndex"/>) or delete.</summary>
    public sealed record Input(string Path, int CellIndex, string? NewSource = null, string? CellType = null, string Mode = "replace");

    public sealed record Output(string Path, int Cells);

    private readonly CodingToolWorkspace _workspace = new(options, turns, sandbox?.Value);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "notebook.edit", "coding", "Edit one cell of a Jupyter notebook: replace its source, insert a new cell before it, or delete it.",
        ToolCostClass.Free, ToolSideEffect.LocalWrite, EditAsync);

    public async Task<Output> EditAsync(Input input, CancellationToken ct)
    {
        var path = _workspace.Resolve(input.Path);
        var notebook = await Notebooks.LoadAsync(path, ct).ConfigureAwait(false);
        var cells = Notebooks.Cells(notebook);
        // The mode is compared after trimming and lowercasing, so " Insert " counts as insert.
        var mode = input.Mode.Trim().ToLowerInvariant();
        // Insert may target one past the last cell to append: with 3 cells, insert accepts 0..3
        // while replace and delete accept 0..2, and on an empty notebook only insert at 0 passes.
        // The range is checked before the mode, so a bad mode with a bad index reports the index.
        var limit = mode == "insert" ? cells.Count : cells.Count - 1;
        if (input.CellIndex < 0 || input.CellIndex > limit)
            throw new ToolCallNotDispatchedException($"Cell {input.CellIndex} does not exist; the notebook has {cells.Count} cells.");
        switch (mode)
        {
            case "replace":
                // A null NewSource clears the source; a given CellType changes the type without
                // adding or removing outputs.
                cells[input.CellIndex]!["source"] = Notebooks.Source(input.NewSource ?? "");
                if (input.CellType is { Length: > 0 } type)
                    cells[input.CellIndex]!["cell_type"] = type;
                break;
            case "insert":
                var kind = input.CellType is { Length: > 0 } t ? t : "code";
                var cell = new JsonObject { ["cell_type"] = kind, ["metadata"] = new JsonObject(), ["source"] = Notebooks.Source(input.NewSource ?? "") };
                // Code cells get empty outputs and a null execution_count, fields nbformat expects
                // on code cells only.
                if (kind == "code")
                {
                    cell["outputs"] = new JsonArray();
                    cell["execution_count"] = null;
                }
                cells.Insert(input.CellIndex, cell);
                break;
            case "delete":
                cells.RemoveAt(input.CellIndex);
                break;
            default:
                throw new ToolCallNotDispatchedException("Mode must be replace, insert or delete.");
        }
        // A trailing newline follows the JSON; Cells in the result is the count after the edit.
        await File.WriteAllTextAsync(path, notebook.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n", ct).ConfigureAwait(false);
        return new Output(_workspace.Relative(path), cells.Count);
    }
}

/// <summary>Reading and writing the nbformat JSON the notebook tools share.</summary>
internal static class Notebooks
{
    public static async Task<JsonObject> LoadAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
            throw new ToolCallNotDispatchedException($"{Path.GetFileName(path)} does not exist.");
        await using var stream = File.OpenRead(path);
        // Valid JSON that is not an object is refused; malformed JSON raises the parser's
        // exception instead.
        return await JsonNode.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false) as JsonObject
            ?? throw new ToolCallNotDispatchedException("The file is not a notebook.");
    }

    public static JsonArray Cells(JsonObject notebook) =>
        notebook["cells"] as JsonArray ?? throw new ToolCallNotDispatchedException("The notebook has no cells list.");

    /// <summary>nbformat text: a string or a list of lines.</summary>
    public static string Text(JsonNode? node) => node switch
    {
        JsonArray lines => string.Concat(lines.Select(line => (string?)line)),
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        _ => ""
    };

    /// <summary>Source text as the list of lines nbformat writes.</summary>
    public static JsonArray Source(string text) => new(Lines(text));

    /// <summary>
    /// Each line except the last keeps its "\n", and empty strings are dropped. For example,
    /// "a\nb\n" splits into "a", "b", "" and becomes ["a\n","b\n"], while "" becomes an empty
    /// array. Only the last element can be empty, since the others carry a newline.
    /// </summary>
    private static JsonNode?[] Lines(string text)
    {
        var lines = text.Split('\n');
        return lines.Select((line, i) => (JsonNode?)JsonValue.Create(i < lines.Length - 1 ? line + "\n" : line))
            .Where(node => (string?)node != "")
            .ToArray();
    }
}
