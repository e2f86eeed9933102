namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Says whether a task's model calls must stay on this device.</summary>
public interface ITaskInferenceDestinationPolicy
{
    /// <summary>True when the task may only use local inference; an unknown task counts as requiring it.</summary>
    Task<bool> RequiresLocalInferenceAsync(string taskId, CancellationToken ct);
}
