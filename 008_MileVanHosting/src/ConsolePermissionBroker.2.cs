/*
 * Answers permission requests on the console. With auto-approve set, every request is granted;
 * otherwise the skill, the function and the missing permission names go to stderr, and one line
 * from stdin decides. Each grant is scoped to a single call. Subscribe and Respond do nothing,
 * because the answer is produced inside RequestAsync itself.
 */
using System.Collections.Concurrent;
using SydeTor.Agent.Runtime;
using SydeTor.Skills.Functions;
using SydeTor.Skills.Models;

namespace MileVan.Hosting;

/// <summary>
/// Non-TUI permission prompter: prints the requested permissions to stderr and asks y/N
/// on stdin. If stdin isn't interactive or the user declines, the call is denied.
/// </summary>
public sealed class ConsolePermissionBroker : IPermissionBroker
{
    private readonly bool _autoApprove;
    private readonly object _promptGate = new();

    public ConsolePermissionBroker(bool autoApprove) { _autoApprove = autoApprove; }

    public IDisposable Subscribe(Action<PendingPermissionRequest> onRequest) => NoopDisposable.Instance;
    public void Respond(string requestId, bool approved, PermissionGrantScope scope) { }

    public Task<PermissionConsentResult> RequestAsync(PermissionConsentRequest request, CancellationToken ct = default)
    {
        if (_autoApprove)
            return Task.FromResult(new PermissionConsentResult { Approved = true, Scope = PermissionGrantScope.Once });

        bool approved;
        // The lock keeps concurrent prompts from interleaving, so each line read answers the
        // prompt printed just before it.
        lock (_promptGate)
        {
            var names = string.Join(", ", request.MissingPermissions.Select(p => p.Name));
            Console.Error.WriteLine();
            Console.Error.WriteLine($"Permission requested: {request.SkillName} / {request.FunctionName}");
            Console.Error.WriteLine($"  needs: {(names.Length == 0 ? "(unspecified)" : names)}");
            Console.Error.Write("  allow? [y/N] ");
            // Redirected input is never read, which leaves input null and denies the request
            // without blocking.
            var input = Console.IsInputRedirected ? null : Console.ReadLine();
            // After trimming, any answer starting with y or Y, such as "yes", approves; an empty
            // line or any other text denies.
            approved = input is not null
                && input.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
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
