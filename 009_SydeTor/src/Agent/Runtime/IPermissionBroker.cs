using SydeTor.Skills.Models;

namespace SydeTor.Agent.Runtime;

/// <summary>Asks the person to grant the permissions a call is missing, and tells the screens what is waiting.</summary>
public interface IPermissionBroker
{
    /// <summary>Calls <paramref name="onRequest"/> for every request that waits for an answer, until disposed.</summary>
    IDisposable Subscribe(Action<PendingPermissionRequest> onRequest);

    /// <summary>Answers the waiting request <paramref name="requestId"/>.</summary>
    void Respond(string requestId, bool approved, PermissionGrantScope scope);

    /// <summary>Waits for the person's answer to <paramref name="request"/>.</summary>
    Task<PermissionConsentResult> RequestAsync(PermissionConsentRequest request, CancellationToken ct = default);
}
