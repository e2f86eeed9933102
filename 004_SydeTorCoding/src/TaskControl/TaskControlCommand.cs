namespace SydeTor.Coding.TaskControl;

/// <summary>
/// One command an editor companion sends to a task. The operation id makes a retry return the first
/// outcome instead of running twice.
/// </summary>
public sealed record TaskControlCommand
{
    /// <summary>The protocol version: 1, or 2 for commands that also carry budget state.</summary>
    public int Version { get; init; } = 1;

    public Guid OperationId { get; init; }

    /// <summary>What to do, for example <c>send</c>, <c>stop</c>, <c>route.setStarting</c> or <c>editorEdit.request</c>.</summary>
    public string Operation { get; init; } = "";

    /// <summary>The task and checkout the command is meant for.</summary>
    public TaskControlBinding? Binding { get; init; }

    /// <summary>The message or instruction text, when the operation takes one.</summary>
    public string Text { get; init; } = "";

    /// <summary>The route, for route operations.</summary>
    public TaskControlValue? Value { get; init; }

    /// <summary>The editor selection, for editor edits.</summary>
    public TaskEditorContextRef? EditorContext { get; init; }
}
