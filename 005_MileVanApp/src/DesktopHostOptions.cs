using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Scheduling;
using SydeTor.Coding.Scheduling;

namespace MileVan.App;

/// <summary>
/// What a product built on the desktop host changes in <see cref="DesktopHost.CreateNativeServices"/>;
/// every member left unset keeps the desktop app's default.
/// </summary>
public sealed class DesktopHostOptions
{
    /// <summary>The product name for window titles and notifications (default "Lanverel Code").</summary>
    public string? ApplicationTitle { get; init; }

    /// <summary>The product that a self-improvement rebuild builds and relaunches (default <see cref="NativeRebuildProduct.Code"/>).</summary>
    public NativeRebuildProduct? NativeRebuild { get; init; }

    /// <summary>Told of each window as it opens.</summary>
    public Action<object>? WindowCreated { get; init; }

    /// <summary>Whether community invitations are offered (default on).</summary>
    public bool? EnableCommunityInvitations { get; init; }

    /// <summary>The data folder; the default profile's when unset.</summary>
    public MileVanDataPaths? DataPaths { get; init; }

    /// <summary>Keeps the web view's own data in the profile's folder instead of the process-wide default.</summary>
    public bool UseProfileWebViewData { get; init; }

    /// <summary>Decides whether a peer on the vault helper's socket is the trusted helper; registered when set.</summary>
    public Func<Socket, bool>? VaultHelperPeerPolicy { get; init; }

    /// <summary>Whether the editor bridge starts and sessions are offered to editors (default on).</summary>
    public bool? EnableEditorBridge { get; init; }

    /// <summary>Wraps the scheduled-run host: given the services, the normal host and the run workspaces, returns the host to use.</summary>
    public Func<IServiceProvider, IScheduledRunHost, IScheduledRunWorkspaces, IScheduledRunHost>? ScheduledRunHostFactory { get; init; }

    /// <summary>Whether the app looks for updates (default on).</summary>
    public bool? EnableUpdates { get; init; }

    /// <summary>The keychain service under which the key store keeps its key (default <see cref="DesktopHost.MacKeychainServiceName"/>).</summary>
    public string? KeychainServiceName { get; init; }

    /// <summary>Runs after the default registrations, so it may replace any of them.</summary>
    public Action<IServiceCollection, MileVanDataPaths>? ConfigureServices { get; init; }
}
