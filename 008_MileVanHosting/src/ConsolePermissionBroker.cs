/*
 * Answers permission consent requests on the console. In auto-approve mode every request is
 * granted at once scope; otherwise the request is printed to standard error and a y/N answer is
 * read. Subscribe and Respond do nothing.
 */
using SydeTor.Agent.Runtime;
using SydeTor.Skills.Models;

namespace MileVan.Hosting;

public sealed class ConsolePermissionBroker : IPermissionBroker
{
    private readonly bool _autoApprove;
    /// <summary>
    /// Serializes concurrent prompts so their text and answers do not interleave on the console.
    /// </summary>
    private readonly object _promptGate = new();

    public ConsolePermissionBroker(bool autoApprove)
    {
        _autoApprove = autoApprove;
    }

    public IDisposable Subscribe(Action<PendingPermissionRequest> onRequest)
    {
        return NoopDisposable.Instance;
    }

    public void Respond(string requestId, bool approved, PermissionGrantScope scope)
    {
    }

    /// <summary>
    /// Every result carries PermissionGrantScope.Once, so no approval is remembered past this
    /// request.
    /// </summary>
    public Task<PermissionConsentResult> RequestAsync(PermissionConsentRequest request, CancellationToken ct = default)
    {
        if (_autoApprove)
        {
            return Task.FromResult(new PermissionConsentResult
            {
                Approved = true,
                Scope = PermissionGrantScope.Once
            });
        }

        bool approved;
        lock (_promptGate)
        {
            var missing = string.Join(", ", request.MissingPermissions.Select(p => p.Name));
            Console.Error.WriteLine();
            Console.Error.WriteLine($"Permission requested: {request.SkillName} / {request.FunctionName}");
            Console.Error.WriteLine($"  needs: {(missing.Length == 0 ? "(unspecified)" : missing)}");
            Console.Error.Write("  allow? [y/N] ");
            // With redirected input no line is read, so the request is denied rather than
            // blocking.
            var answer = Console.IsInputRedirected ? null : Console.ReadLine();
            // Any trimmed answer starting with y or Y approves, e.g. "yes" or "Yep"; empty or
            // end-of-input denies.
            approved = answer is not null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
        }

        return Task.FromResult(new PermissionConsentResult
        {
            Approved = approved,
            Scope = PermissionGrantScope.Once
        });
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();
        public void Dispose() { }
    }
}
