namespace SydeTor.Coding.Ide;

/// <summary>
/// A task an editor companion or the command line asks for: the conversation id the task is saved under (a
/// repeated id returns the task it made), an optional title, the branch it starts from and where it works.
/// </summary>
public sealed record IdeTaskCreationRequest(Guid ConversationId, string? Title, string? StartingBranch, IdeTaskEnvironment Environment);
