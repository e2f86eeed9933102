namespace SydeTor.Agent.Catalog;

/// <summary>Notes a tool result carries for the host beside the result the model reads.</summary>
public static class ToolResultAnnotations
{
    /// <summary>A result with its notes.</summary>
    public sealed record Annotated(object? Result, IReadOnlyList<string> Notes);

    /// <summary>Wraps <paramref name="result"/> with <paramref name="notes"/>, adding to notes it already has.</summary>
    public static Annotated Annotate(object? result, params string[] notes) => result is Annotated annotated
        ? annotated with { Notes = [.. annotated.Notes, .. notes] }
        : new Annotated(result, notes);

    /// <summary>The result without its notes; a result without notes as it is.</summary>
    public static object? Unwrap(object? result) => result is Annotated annotated ? annotated.Result : result;
}
