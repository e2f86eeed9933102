namespace SydeTor.Coding.TaskControl;

/// <summary>A task as an editor companion controls it through <see cref="LocalTaskControlServer"/>.</summary>
public interface ILocalTaskControl
{
    TaskControlBinding Binding { get; }

    /// <summary><c>desktop</c> or <c>headless</c>: which kind of host serves the task.</summary>
    string OwnerKind { get; }

    /// <summary>The editor selections registered for the checkout.</summary>
    TaskEditorSelections EditorSelections { get; }

    Task<string> ReadTitleAsync(CancellationToken ct);

    /// <summary>Runs the task's session-start hooks once.</summary>
    Task OpenSessionHooksAsync(CancellationToken ct);

    /// <summary>Applies a command; a repeated operation id returns its first receipt.</summary>
    Task<TaskControlReceipt> ApplyAsync(TaskControlCommand command, CancellationToken ct);

    Task<TaskEditorEditResult> ReadEditorEditAsync(string runId, TaskEditorContextRef selection, CancellationToken ct);

    Task CloseAsync();
}
