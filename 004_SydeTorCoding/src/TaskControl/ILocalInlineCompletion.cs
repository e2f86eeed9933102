namespace SydeTor.Coding.TaskControl;

/// <summary>Inline completions served for a task's editor.</summary>
public interface ILocalInlineCompletion
{
    TaskInlineCompletions Completions { get; }

    Task<InlineOutcome> GenerateAsync(InlineRequest request, CancellationToken ct);
}
