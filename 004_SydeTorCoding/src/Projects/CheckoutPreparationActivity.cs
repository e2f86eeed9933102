namespace SydeTor.Coding.Projects;

/// <summary>The current or last preparation run: step <paramref name="Step"/> of <paramref name="TotalSteps"/>.</summary>
/// <param name="RunId">The run.</param>
/// <param name="RelativeDirectory">The project folder it prepares.</param>
/// <param name="Phase"><c>starting</c>, <c>planning</c>, <c>running</c>, <c>completed</c>, <c>failed</c> or <c>stopped</c>.</param>
/// <param name="Step">The command being run (1-based), 0 before the first.</param>
/// <param name="TotalSteps">How many commands the plan has.</param>
/// <param name="Message">A sentence for the user.</param>
/// <param name="Result">The outcome once completed.</param>
public sealed record CheckoutPreparationActivity(
    Guid RunId,
    string RelativeDirectory,
    string Phase,
    int Step,
    int TotalSteps,
    string Message,
    CheckoutPreparationResult? Result);
