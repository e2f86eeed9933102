namespace SydeTor.Coding.TaskControl;

/// <summary>A task endpoint that takes the editor's debugger state.</summary>
public interface ILocalTaskDebugger
{
    /// <summary>The endpoint's debugger session; a conflict when another endpoint owns the debugger.</summary>
    TaskDebuggerSession Debugger { get; }
}
