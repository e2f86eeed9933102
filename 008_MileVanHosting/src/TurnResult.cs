/*
 * Mutable record of one turn's outcome: completion, cancellation, error, final text, tool-call
 * count, workspace change and lanes used. The evidence and runtime-yield values are set only
 * within the assembly.
 */
using SydeTor.Coding.Engagement;

namespace MileVan.Hosting;

public sealed record TurnResult
{
    internal bool RuntimeYielded { get; set; }

    public CodingCompletionEvidence? CompletionEvidence { get; internal set; }

    public bool Completed { get; set; }

    public bool Cancelled { get; set; }

    public string? Error { get; set; }

    public string? FinalText { get; set; }

    public int ToolCalls { get; set; }

    public bool WorkspaceChanged { get; set; }

    public List<string> LanesUsed { get; } = new List<string>();

    public TurnResult()
    {
    }
}
