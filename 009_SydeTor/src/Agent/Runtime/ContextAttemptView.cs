namespace SydeTor.Agent.Runtime;

/// <summary>The context observed for one attempt of a turn on one lane.</summary>
/// <param name="Id">The attempt's id.</param>
/// <param name="Turn">The turn it belongs to.</param>
/// <param name="Attempt">Its number within the turn, from 1.</param>
/// <param name="Lane">The lane it ran on.</param>
/// <param name="State">Where it stands, e.g. "Running", "Stopped".</param>
/// <param name="Native">Whether a CLI assembled its own context, which the app cannot see.</param>
/// <param name="Sources">The sources the app assembled, in order.</param>
/// <param name="Preflights">The context-window checks made before sending.</param>
/// <param name="Compactions">Compactions of the context during the attempt.</param>
/// <param name="Reductions">Other reductions of the context during the attempt.</param>
public sealed record ContextAttemptView(
    string Id,
    long Turn,
    int Attempt,
    string Lane,
    string State,
    bool Native,
    IReadOnlyList<ContextSourceView> Sources,
    IReadOnlyList<ContextPreflightView> Preflights,
    IReadOnlyList<ContextCompactionView> Compactions,
    IReadOnlyList<ContextReductionView> Reductions);

/// <summary>One check of the estimated context size against the model's window.</summary>
/// <param name="Provider">The provider of the route, when known.</param>
/// <param name="Model">The model, when known.</param>
/// <param name="EstimatedTokens">The estimated size of the request.</param>
/// <param name="WindowTokens">The model's context window, when known.</param>
/// <param name="Decision">What the check decided.</param>
public sealed record ContextPreflightView(string? Provider, string? Model, long EstimatedTokens, long? WindowTokens, string Decision);

/// <summary>One compaction of the context.</summary>
/// <param name="Applied">Whether it changed the context.</param>
/// <param name="Reason">Why it ran.</param>
/// <param name="BeforeCharacters">The size before.</param>
/// <param name="AfterCharacters">The size after.</param>
public sealed record ContextCompactionView(bool Applied, string Reason, long BeforeCharacters, long AfterCharacters);

/// <summary>One other reduction of the context, such as trimming history.</summary>
/// <param name="Operation">What was done.</param>
/// <param name="CharactersRemoved">How many characters it removed, when known.</param>
/// <param name="MessageLimit">The message limit it applied, when it applied one.</param>
public sealed record ContextReductionView(string Operation, long? CharactersRemoved = null, int? MessageLimit = null);
