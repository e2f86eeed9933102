namespace SydeTor.Coding.Projects;

/// <summary>
/// The task checkout a preview belongs to: the profile, the task and its binding, its working folder and the
/// physical identity of that folder when it was bound. Two bindings are equal only when all of these are.
/// </summary>
public sealed record TaskPreviewBinding(
    string ProfileId,
    string TaskId,
    string BindingId,
    string WorkingRoot,
    string CheckoutIdentity);
