namespace SydeTor.Coding.Ide;

/// <summary>What a task-creation request asks for: the choices a new task can start from, or the task itself.</summary>
public enum IdeTaskCreationAction
{
    /// <summary>List the checked branch and checkout choices; nothing is saved.</summary>
    Prepare,

    /// <summary>Save the task and bind it to its checkout.</summary>
    Create,
}
