namespace SydeTor.Coding.Ide;

/// <summary>
/// A saved task an editor companion works with: its id, the folder it works in, and the identity of its
/// binding to that checkout, which changes whenever the task's checkout does.
/// </summary>
public sealed record IdeCompanionTask(string Id, string WorkingRoot, string BindingId);
