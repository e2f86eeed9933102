/*
 * Acceptance-check statuses, with Unverified as the zero default, and the asynchronous verifier
 * contract.
 */
namespace SydeTor.Coding.Routing;

public enum CodingAcceptanceStatus
{
    Unverified = 0,
    Passed = 1,
    Failed = 2
}

public interface ICodingAcceptanceVerifier
{
    Task<CodingAcceptanceResult> VerifyAsync(CodingAcceptanceContext context, CancellationToken ct = default);
}
