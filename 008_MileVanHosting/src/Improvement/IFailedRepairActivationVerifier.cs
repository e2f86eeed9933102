/*
 * Asynchronously checks a failed RelaunchStatus and answers with a boolean verdict.
 */
namespace MileVan.Hosting.Improvement;

public interface IFailedRepairActivationVerifier
{
    Task<bool> VerifyAsync(RelaunchStatus failedStatus, CancellationToken ct = default);
}
