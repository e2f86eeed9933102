namespace SydeTor.Coding.TaskControl;

/// <summary>The debugger of the endpoint that currently serves a task checkout.</summary>
public sealed record TaskDebuggerAccess(TaskControlBinding Binding, TaskDebuggerSession Debugger);
