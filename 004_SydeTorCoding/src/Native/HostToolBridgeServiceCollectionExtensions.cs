using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Native;

/// <summary>Registers the host end of the tool bridge that native CLI agents reach the host's tools through.</summary>
public static class HostToolBridgeServiceCollectionExtensions
{
    /// <summary>
    /// Adds the coding host behind the bridge and its broker. <paramref name="beginCall"/> runs as each
    /// bridged call begins (for example to track it as part of the conversation's turn); what it returns is
    /// disposed when the call ends.
    /// </summary>
    public static IServiceCollection AddSydeTorHostToolBridge(
        this IServiceCollection services,
        Func<IServiceProvider, string, IDisposable?>? beginCall = null)
    {
        services.TryAddSingleton<CodingHostToolBridgeHost>();
        services.TryAddSingleton<IHostToolBridgeHost>(sp => new TrackedHost(
            sp.GetRequiredService<CodingHostToolBridgeHost>(),
            conversationId => beginCall?.Invoke(sp, conversationId)));
        services.TryAddSingleton(sp => new HostToolBridgeBroker(
            sp.GetRequiredService<IHostToolBridgeHost>(),
            logger: sp.GetService<Microsoft.Extensions.Logging.ILogger<HostToolBridgeBroker>>()));
        return services;
    }

    /// <summary>The coding host, with the caller's step joined to each call's span.</summary>
    private sealed class TrackedHost(IHostToolBridgeHost inner, Func<string, IDisposable?> track) : IHostToolBridgeHost
    {
        public HostToolProfile? Admit(string conversationId) => inner.Admit(conversationId);

        public Task<IReadOnlyList<ToolDescriptor>> ToolsAsync(string conversationId, CancellationToken ct) =>
            inner.ToolsAsync(conversationId, ct);

        public IDisposable BeginCall(string conversationId)
        {
            var call = inner.BeginCall(conversationId);
            var tracked = track(conversationId);
            return new Both(tracked, call);
        }

        public Task<HostToolDecision> InspectAsync(ToolInvocationRequest request, CancellationToken ct) =>
            inner.InspectAsync(request, ct);
    }

    private sealed class Both(IDisposable? first, IDisposable second) : IDisposable
    {
        public void Dispose()
        {
            try { first?.Dispose(); }
            finally { second.Dispose(); }
        }
    }
}
