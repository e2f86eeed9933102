namespace SydeTor.Coding.Ide;

/// <summary>
/// A checked task creation that was refused, with a code the caller acts on: <c>staleChoice</c> (the
/// previewed checkout or branch changed; refresh the preview), <c>pending</c> (an earlier attempt may have
/// written files; inspect it), <c>retired</c> (the task was deleted) or <c>conflict</c> (the operation id was
/// used for another request).
/// </summary>
public sealed class TaskCreationException(string code, string message) : TaskPreparationFailedException(message, code)
{
    /// <summary>What kind of refusal this is.</summary>
    public string Code { get; } = code;
}
