namespace SydeTor.Coding.TaskControl;

/// <summary>Names an editor selection registered with <see cref="TaskEditorSelections"/>.</summary>
public sealed record TaskEditorContextRef(string Token);
