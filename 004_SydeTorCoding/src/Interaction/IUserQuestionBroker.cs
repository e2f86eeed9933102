namespace SydeTor.Coding.Interaction;

/// <summary>
/// Puts a model's clarifying question to whoever can answer it (a terminal, a UI) and returns the
/// answer; a host without anyone to ask answers <see cref="UserAnswer.NoOne"/>.
/// </summary>
public interface IUserQuestionBroker
{
    /// <summary>Asks <paramref name="request"/> and waits for its answer.</summary>
    Task<UserAnswer> AskAsync(UserQuestionRequest request, CancellationToken ct);
}
