using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace SydeTor.Coding.Actions;

/// <summary>What a C# action script sees: its arguments and the folder it runs for.</summary>
public sealed class CodingActionScriptGlobals
{
    public IReadOnlyDictionary<string, string> Arguments { get; init; } = new Dictionary<string, string>();

    public string WorkingRoot { get; init; } = "";

    public CancellationToken CancellationToken { get; init; }
}

/// <summary>Runs a <see cref="CodingActionKind.CSharpScript"/> action's script with Roslyn; its value is the script's result.</summary>
public sealed class CodingActionScriptHost
{
    private static readonly ScriptOptions Options = ScriptOptions.Default
        .WithImports("System", "System.IO", "System.Linq", "System.Collections.Generic", "System.Threading.Tasks")
        .WithReferences(typeof(object).Assembly, typeof(Enumerable).Assembly, typeof(File).Assembly);

    /// <summary>Runs <paramref name="script"/> and returns its result as text (empty when it returns nothing).</summary>
    public async Task<string> RunAsync(string script, CodingActionScriptGlobals globals, CancellationToken ct = default)
    {
        var result = await CSharpScript.EvaluateAsync<object?>(script, Options, globals, typeof(CodingActionScriptGlobals), ct).ConfigureAwait(false);
        return result?.ToString() ?? "";
    }
}
