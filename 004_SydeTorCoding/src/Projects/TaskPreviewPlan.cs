namespace SydeTor.Coding.Projects;

/// <summary>
/// A reviewed preview launch: the task binding and the task's launch plan as its serialized JSON, which the
/// person approves; null when the task has no launch plan yet.
/// </summary>
public sealed record TaskPreviewPlan(TaskPreviewBinding Binding, string? ApprovedPlan);
