/*
 * Outcome categories for model responses, plus an asynchronous store that appends observations and
 * reads them back by scope id.
 */
namespace SydeTor.Coding.Routing;

public enum ModelResponseOutcome
{
    Declined = 0,
    PartiallyDeclined = 1,
    AnsweredUnverified = 2,
    Verified = 3,
    AcceptanceFailed = 4,
    RuntimeFailed = 5
}

public interface IModelResponseMemory
{
    Task AppendAsync(ModelResponseObservation observation, CancellationToken ct = default);
    Task<IReadOnlyList<ModelResponseObservation>> ReadAsync(string scopeId, CancellationToken ct = default);
}
