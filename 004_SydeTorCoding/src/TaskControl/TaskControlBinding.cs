namespace SydeTor.Coding.TaskControl;

/// <summary>The task, checkout and owner a control endpoint serves. Bindings compare by value.</summary>
/// <param name="ProfileId">The data profile the task belongs to.</param>
/// <param name="TaskId">The task (conversation) id.</param>
/// <param name="Checkout">The task's working folder.</param>
/// <param name="BindingId">The companion binding of that checkout to the task.</param>
/// <param name="OwnerGeneration">The task owner that serves the endpoint.</param>
public sealed record TaskControlBinding(
    string ProfileId,
    string TaskId,
    string Checkout,
    string BindingId,
    Guid OwnerGeneration);
