namespace SydeTor.Coding.Ide;

/// <summary>What a task creation request asks for: a preview of the choices a task can start from, or the task itself.</summary>
public enum IdeTaskCreationAction
{
    /// <summary>Prepare: list the checked choices; nothing is saved.</summary>
    Prepare,

    /// <summary>Create the task on one checked choice.</summary>
    Create,
}
